/*
 * Player behavior that takes away breath from survival players whose eye cell holds dense gas. It
 * polls every 3 seconds, and a reading of 8 or more only arms a second check 0.5 seconds later. A
 * second high reading marks the player as in gas, after which HasAir is forced false on every tick
 * and checks run every 0.5 seconds. Two seconds of low readings, loading or death calls Reset,
 * which gives the air back.
 */
using System;
using RealSmoke.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace RealSmoke;

public class EntityBehaviorAsphyxiate : EntityBehavior
{
    private const float _tickTime = 3f;
    private const float _inGasTickTime = 0.5f;
    private EntityPlayer entity;

    private float _accumulatedTickTime = 0;
    private float _timeOutOfGas = 0;
    private bool _isInGas = false;

    private const float _coughDelay = 7f;
    private float _sinceLastCough;
    private bool _tookAir;
    private bool _secondCheck;

    public EntityBehaviorAsphyxiate(EntityPlayer entity) : base(entity)
    {
        this.entity = entity;
    }

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);
        Reset();
    }

    public override void OnGameTick(float deltaTime)
    {
        base.OnGameTick(deltaTime);

        var breath = entity.GetBehavior<EntityBehaviorBreathe>();

        // When the feature is off, the player is dead or not in survival, or has no breathe
        // behavior, any air taken earlier is returned so the player is not left unable to breathe.
        if (
            !RealSmokeConfig.Instance.Enabled || 
            !RealSmokeConfig.Instance.Asphyxiation || 
            !entity.Alive || 
            breath == null ||
            entity.World.PlayerByUid(entity.PlayerUID).WorldData.CurrentGameMode != EnumGameMode.Survival)
        {
            if (_tookAir && breath != null) ReturnBreath(breath);
            return;
        }

        // This runs on every tick, not only when a check is made.
        if (_isInGas) TakeBreath(breath);

        _accumulatedTickTime += deltaTime;
        // In gas, or while waiting for the second check, the interval is 0.5 seconds; otherwise it
        // is 3 seconds.
        if (_isInGas || _secondCheck ? _accumulatedTickTime < _inGasTickTime : _accumulatedTickTime < _tickTime) return;
        _accumulatedTickTime = 0;

        Vec3d eyePos = entity.SidedPos.XYZ + entity.LocalEyePos;
        // Ceiling minus 0.5 gives the center of the eye's block, so an eye X of 3.2 becomes 3.5.
        Vec3d blockPos = new Vec3d(Math.Ceiling(eyePos.X) - 0.5, Math.Ceiling(eyePos.Y) - 0.5, Math.Ceiling(eyePos.Z) - 0.5);
        // Once the player is in gas the search radius grows from 0.5 to 1, so leaving needs lower
        // readings over a wider area.
        Entity[] entities = entity.World.GetEntitiesAround(blockPos, _isInGas ? 1f : 0.5f, _isInGas ? 1f : 0.5f, e => e is EntityGasBase);
        int totalGas = 0;
        foreach (Entity e in entities)
        {
            totalGas += ((EntityGasBase)e).Amount;
        }

        if (totalGas < 8)
        {
            if (_isInGas) // is out of gas
            {
                // Each low check adds a fixed 0.5, so four low checks in a row reach 2 seconds.
                _timeOutOfGas += _inGasTickTime;
                if (_timeOutOfGas >= 2f) // reset state if out of gas for time
                    Reset();
            }
            // A clear recheck drops the single high reading that armed it.
            _secondCheck = false;
            return;
        }
        else if (!_isInGas && !_secondCheck)
        {
            _secondCheck = true;
            return;
        }

        _timeOutOfGas = 0;
        _isInGas = true;
        // Each in-gas check adds 0.5, so the cough fires on the fifteenth check, at 7.5, which is
        // over 7.
        _sinceLastCough += _inGasTickTime;
        if (_sinceLastCough > _coughDelay)
        {
            entity.talkUtil.Talk(EnumTalkType.IdleShort);
            _sinceLastCough = 0;
        }
    }

    /// <summary>
    /// Plays the player's talk sound twice, with the second 500 ms later at a lower pitch and
    /// slightly louder, within a range of 8.
    /// </summary>
    public void PlayCoughSound(EntityPlayer entity)
    {
        var args = new[]
        {
            new { pitch = 2.6f, volume = .5f, delayms = 0 },
            new { pitch = 1.7f, volume = .6f, delayms = 500 }
        };

        foreach (var a in args)
        {
            entity.World.RegisterCallback((dt) =>
            {
                entity.World.PlaySoundAt(entity.talkUtil.soundName, entity, null, a.pitch, 8f, a.volume);
            }, a.delayms);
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
        // Air is returned only if this behavior took it.
        var breath = entity.GetBehavior<EntityBehaviorBreathe>();
        if (_tookAir && breath != null) ReturnBreath(breath);
        _secondCheck = false;
        _isInGas = false;
        _timeOutOfGas = 0;
        _sinceLastCough = 0;
        _accumulatedTickTime = 0;
    }

    public override void OnEntityLoaded()
    {
        Reset();
        base.OnEntityLoaded();
    }

    public override void OnEntityDeath(DamageSource damageSourceForDeath)
    {
        Reset();
        base.OnEntityDeath(damageSourceForDeath);
    }

    public override string PropertyName() => "entityasphyxiate";
}
