/*
 * A per-player behaviour that clears the breath behaviour's HasAir while the player stays in dense
 * smoke, only in survival mode with the feature enabled. Smoke is sampled around the block holding
 * the eyes every 3 s, or every 0.5 s once smoke is suspected. A reading of 8 or more must repeat
 * on a second check before the player counts as in gas, and about 2 s of low readings resets
 * everything. _tookAir records that air was taken, so only this behaviour's own change is undone.
 */
using System;
using RealSmoke.Config;
using RealSmoke.Smoke.Simulation;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace RealSmoke;

public class EntityBehaviorAsphyxiate: EntityBehavior
{
	private float _tickTime = 3.0f;
	private float _inGasTickTime = 0.5f;
	private float _accumulatedTickTime;

	private float _timeOutOfGas;
	private bool _isInGas;
	private float _coughDelay = 7.0f;
	private float _sinceLastCough;

	private bool _tookAir;
	private bool _secondCheck;

	private readonly EntityPlayer entity;

	private SmokeController smokeController;
	
	public EntityBehaviorAsphyxiate(EntityPlayer entity): base(entity)
	{
		this.entity = entity;
	}

	public override void Initialize(EntityProperties properties, JsonObject attributes)
	{
		base.Initialize(properties, attributes);
		
		this.smokeController = entity.Api.ModLoader.GetModSystem<ModSystem>().SmokeController;
		
		this.Reset();
	}

	public override void OnGameTick(float deltaTime)
	{
		base.OnGameTick(deltaTime);

		var breath = entity.GetBehavior<EntityBehaviorBreathe>();
        // Any failing condition, such as switching out of survival, gives back air this behaviour
        // took.
        if (!RealSmokeConfig.Instance.Enabled || !RealSmokeConfig.Instance.Asphyxiation || !entity.Alive || breath == null || entity.World.PlayerByUid(entity.PlayerUID).WorldData.CurrentGameMode != EnumGameMode.Survival)
		{
			if (_tookAir && breath != null)
			{
				this.ReturnBreath(breath);
			}
			return;
		}
		
		// Reapplied every tick while in gas, not only on smoke checks.
		if (_isInGas)
		{
			this.TakeBreath(breath);
		}

		_accumulatedTickTime += deltaTime;
		if ((_isInGas || _secondCheck ? _accumulatedTickTime < _inGasTickTime : _accumulatedTickTime < _tickTime))
		{
			return;
		}

		_accumulatedTickTime = 0.0f;
		
		Vec3d eyePos = entity.Pos.XYZ + entity.LocalEyePos;
		// Moves the eye point to a block centre, e.g. 5.3 becomes 5.5.
		var inBlock = new Vec3d(Math.Ceiling(eyePos.X) - 0.5, Math.Ceiling(eyePos.Y) - 0.5, Math.Ceiling(eyePos.Z) - 0.5);
		
		// Once in gas a wider cylinder is sampled, so staying in gas is judged over a larger area
		// than entering it.
		float distanceToCheck = _isInGas ? 1 : 0.5f;

		var query = new SmokeQueryCylinder(inBlock, distanceToCheck, distanceToCheck);
		if (smokeController.GetSmokeAmount(in query) < 8)
		{
			if (_isInGas)
			{
				// Each low check counts as 0.5 s whatever time actually passed, so the fourth
				// consecutive low reading resets.
				_timeOutOfGas += _inGasTickTime;
				if (_timeOutOfGas >= 2f)
				{
					Reset();
				}
			}
			// A low recheck drops the single dense reading that armed it.
			_secondCheck = false;
			return;
		}

		// The first dense reading only arms the faster second check; gas starts when the next
		// check is dense too.
		if (!_isInGas && !_secondCheck)
		{
			_secondCheck = true;
			return;
		}

		_timeOutOfGas = 0.0f;
		
		_isInGas = true;

		// Counted in 0.5 s steps, so a cough comes on the 15th dense check (7.5 > 7).
		_sinceLastCough += _inGasTickTime;
		if (_sinceLastCough > _coughDelay)
		{
			entity.talkUtil.Talk(EnumTalkType.Cough);
			_sinceLastCough = 0.0f;
		}
	}

	private void TakeBreath(EntityBehaviorBreathe breath)
	{
		breath.HasAir = false;
		_tookAir = true;
	}

	private void ReturnBreath(EntityBehaviorBreathe breath)
	{
		breath.HasAir = true;
		_tookAir = false;
	}
	
	private void Reset()
	{
		var breath = entity.GetBehavior<EntityBehaviorBreathe>();
		if (_tookAir && breath != null)
		{
			this.ReturnBreath(breath);
		}
		
		_secondCheck = false;
		_isInGas = false;
		_timeOutOfGas = 0f;
		_sinceLastCough = 0f;
		_accumulatedTickTime = 0f;
	}

	public override void OnEntityLoaded()
	{
		// Reset on load and on death so a withheld-air state never carries over.
		this.Reset();
		base.OnEntityLoaded();
	}

	public override void OnEntityDeath(DamageSource damageSourceForDeath)
	{
		this.Reset();
		base.OnEntityDeath(damageSourceForDeath);
	}

	public override string PropertyName()
	{
		return "entityasphyxiate";
	}
}
