/*
 * An inert entity type: instances are not stored with chunks and report that they should despawn.
 * From initialization they carry Removed as their despawn reason, and they do no per-tick work.
 */
using RealSmoke.Smoke.Simulation;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Util;

namespace RealSmoke;

public class EntitySmokeLegacy : Entity {
	public const string ClassName = "EntitySmoke";

	public override bool StoreWithChunk => false;
	public override bool ShouldDespawn => true;

	public override void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d) {
		base.Initialize(properties, api, InChunkIndex3d);
		DespawnReason = new EntityDespawnData { Reason = EnumDespawnReason.Removed };
	}

	public override void OnGameTick(float dt) {}
}
