using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace RealSmoke;

/// <summary>
/// Legacy smoke entity. It is not stored with its chunk, does nothing per tick, and is marked
/// as removed when it despawns.
/// </summary>
public class EntitySmokeLegacy : Entity
{
   public const string ClassName = "EntitySmoke";

   /// <summary>
   /// Legacy entities are never saved, so they vanish on chunk unload.
   /// </summary>
   public override bool StoreWithChunk => false;
   public override bool ShouldDespawn => true;

   public override void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
   {
      base.Initialize(properties, api, InChunkIndex3d);
      // The despawn reason is set once at init, so every later despawn reports Removed.
      DespawnReason = new EntityDespawnData { Reason = EnumDespawnReason.Removed };
   }

   public override void OnGameTick(float dt)
   {
   }
}
