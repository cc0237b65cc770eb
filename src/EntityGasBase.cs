/*
 * Defines the abstract gas entity. Its amount, energy, volume, temperature environment and flags
 * live in watched attributes, and temperature is derived as energy divided by amount times
 * specific heat. Transfers and removals move energy together with amount, so mixing gases averages
 * their temperatures. Repel, Modify and Obstructed pair up neighboring gas entities: Repel pushes
 * two gases apart by motion changes, and Obstructed asks the gas physics behavior for collisions
 * along the line between them. Activate and Deactivate toggle the physics behavior along with the
 * flag.
 */
using System;

using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace RealSmoke;

public abstract class EntityGasBase : Entity
{
    public static readonly int MaxAmount = 64;
    public const float CollisionSize = 0.05f;

    /// <summary>
    /// Activate only resets this field to zero.
    /// </summary>
    protected float DeactivatedTime = 0;

    public virtual float DragCoefficient { get { return 0.5f; } }
    public virtual float Density { get { return 1f; } }
    public virtual float SpecificHeat { get { return 1f; } }

    public virtual void Activate()
    {
        // Values are reset before the physics behavior is activated, and the flag is cleared last.
        EnvironmentTemperature = 0;
        Outside = false;
        Amount = 0;
        Energy = 0;
        Volume = 1f;
        DeactivatedTime = 0;

        GetBehavior<EntityBehaviorGasPhysics>().Activate();

        Deactivated = false;
    }

    public virtual void Deactivate()
    {
        GetBehavior<EntityBehaviorGasPhysics>().Deactivate();

        Deactivated = true;
    }


    public bool Deactivated
    {
        // Flags and quantities are watched attributes, so they persist and are synchronized with
        // clients by the game.
        get { return WatchedAttributes.GetBool("deactivated", false); }
        set { WatchedAttributes.SetBool("deactivated", value); }
    }

    public bool Outside
    {
        get { return WatchedAttributes.GetBool("outside", false); }
        set { WatchedAttributes.SetBool("outside", value); }
    }

    public bool InSemiporousBlock
    {
        get { return WatchedAttributes.GetBool("inSemiporousBlock", false); }
        // Writes only on change, which avoids marking the attribute dirty needlessly.
        set { if (value != InSemiporousBlock) WatchedAttributes.SetBool("inSemiporousBlock", value); }
    }

    public float EnvironmentTemperature
    {
        get { return WatchedAttributes.GetFloat("environmentTemperature", 0f); }
        protected set { if (!float.IsNaN(value)) WatchedAttributes.SetFloat("environmentTemperature", value); }
    }

    public int Amount
    {
        get { return WatchedAttributes.GetInt("amount", 0); }
        // Stored values are clamped to 1 through 64, so assigning 0 (as Activate does) or removing
        // all gas still stores 1.
        protected set { WatchedAttributes.SetInt("amount", GameMath.Clamp(value, 1, MaxAmount)); }
    }

    public float Energy
    {
        get { return WatchedAttributes.GetFloat("energy", 0f); }
        protected set { WatchedAttributes.SetFloat("energy", value); }
    }

    public float Volume
    {
        get { return WatchedAttributes.GetFloat("volume", 1f); }
        protected set { WatchedAttributes.SetFloat("volume", value); }
    }

    private float _temperatureKelvin
    {
        get
        {
            // For example, Amount 10, SpecificHeat 1 and Energy 3731.5 give 373.15 K, which is 100
            // °C.
            return Amount > 0 ? (Energy / (Amount * SpecificHeat)) : 0.0001f;
        }
    }

    public float Temperature
    {
        get { return FromKelvin(_temperatureKelvin); }
        // Energy is recomputed from the current Amount, so set Amount before Temperature.
        set { if (!float.IsNaN(value)) Energy = ToKelvin(value) * Amount * SpecificHeat; }
    }

    public void Compress(float newVolume)
    {
        Volume = newVolume;
        ExplosionCheck();
    }

    protected float _pressure
    {
        // Pressure is zero unless compressed below volume 1. For example, 10 units at 300 K in
        // volume 0.5 give 6000.
        get { return Volume >= 1 ? 0 : Amount * _temperatureKelvin / Volume; }
    }

    public float Pressure { get { return _pressure; } }

    public void Decompress()
    {
        Volume = 1;
    }

    public float Diffusion()
    {
        return Temperature / Density;
    }

    public void ApplyWattsHeatOrCold(float deltaTime, float watts)
    {
        // Adds 0.1 × watts per step while deltaTime stays non-negative, so dt 0.25 runs 3 steps
        // and dt 0 still runs one.
        for (; deltaTime >= 0f; deltaTime -= 0.1f)
            AddEnergy(0.1f * watts);

        ExplosionCheck();
    }

    public void ApplyEnvironmentalHeatOrCold(float deltaTime)
    {
        // Relaxes exponentially toward the environment. With dt 1 and no semiporous block, the
        // factor is about 0.932, so 100 °C in a 20 °C environment becomes about 94.6 °C.
        // Semiporous blocks use the faster rate.
        float factor = InSemiporousBlock ? (float)Math.Exp(-0.12 * deltaTime) : (float)Math.Exp(-0.07 * deltaTime);
        Temperature = EnvironmentTemperature + (Temperature - EnvironmentTemperature) * factor;
        ExplosionCheck();
    }

    public void AddEnergy(float energy)
    {
        Energy += energy;
        ExplosionCheck();
    }

    public int TransferGas(ref int receivable, float temperature)
    {
        // Limited by free capacity. Energy is added at the incoming temperature, so 10 units at
        // 100 °C plus 10 at 0 °C average to 50 °C.
        int transfered = Math.Min(receivable, MaxAmount - Amount);
        if (transfered > 0)
        {
            Amount += transfered;
            Energy += ToKelvin(temperature) * transfered * SpecificHeat;
            receivable -= transfered;
        }
        return transfered;
    }

    public int TransferGasLimited(ref int receivable, int temperature, int limit)
    {
        int transfered = Math.Min(Math.Min(receivable, MaxAmount - Amount), limit);
        if (transfered > 0)
        {
            Amount += transfered;
            Energy += ToKelvin(temperature) * transfered * SpecificHeat;
            receivable -= transfered;
        }
        return transfered;
    }

    public void RemoveGas(int amount)
    {
        int removed = Math.Min(Amount, amount);
        // Energy leaves at the current temperature, so the remaining gas keeps its temperature.
        Energy -= removed * _temperatureKelvin * SpecificHeat;
        Amount -= removed;
    }

    public void Repel(EntityGasBase other)
    {
        var diffVec = other.ServerPos.XYZ - ServerPos.XYZ;
        // The squared distance is floored at 0.1, which bounds the force for coincident entities.
        var diffLengthSq = (float)Math.Max(0.1, diffVec.LengthSq());
        var factor = MathF.Sqrt(diffLengthSq);

        // The smaller gas, or the lower of two equal ones, takes one branch. The vertical offset
        // is replaced by ±5 times the sign of this gas's buoyancy, and near-zero X and Z offsets
        // become ±0.1, so the pair always separates horizontally.
        if (Amount < other.Amount || (Amount == other.Amount && ServerPos.Y < other.ServerPos.Y))
        {
            if (Math.Abs(diffVec.X) < 0.1) diffVec.X = 0.1;
            diffVec.Y = Math.Sign(this.Buoyancy()) * 5;
            if (Math.Abs(diffVec.Z) < 0.1) diffVec.Z = 0.1;
        }
        else
        {
            if (Math.Abs(diffVec.X) < 0.1) diffVec.X = -0.1;
            diffVec.Y = -Math.Sign(this.Buoyancy()) * 5;
            if (Math.Abs(diffVec.Z) < 0.1) diffVec.Z = -0.1;
        }

        // The modified offset is divided by the original distance, not by its own length.
        var unitVec = diffVec / factor;
        // Force grows with the product of the amounts and falls with squared distance, then is
        // divided by each entity's own amount. Both entities end up with at most 0.15 upward and
        // 0.3 downward vertical change per call.
        float force = (Amount * other.Amount * 0.001f) / diffLengthSq;
        var forceVec = unitVec * force;
        var motionX = GameMath.Clamp(forceVec.X / Amount, -0.25, 0.25);
        var motionY = GameMath.Clamp(forceVec.Y / Amount, -0.15, 0.3);
        var motionZ = GameMath.Clamp(forceVec.Z / Amount, -0.25, 0.25);
        var otherMotionX = GameMath.Clamp(forceVec.X / other.Amount, -0.25, 0.25);
        var otherMotionY = GameMath.Clamp(forceVec.Y / other.Amount, -0.3, 0.15);
        var otherMotionZ = GameMath.Clamp(forceVec.Z / other.Amount, -0.25, 0.25);
        Modify(ref ServerPos.Motion.X, -motionX);
        Modify(ref ServerPos.Motion.Y, -motionY);
        Modify(ref ServerPos.Motion.Z, -motionZ);
        Modify(ref other.ServerPos.Motion.X, otherMotionX);
        Modify(ref other.ServerPos.Motion.Y, otherMotionY);
        Modify(ref other.ServerPos.Motion.Z, otherMotionZ);
    }

    internal static void Modify(ref double motion, double modifier)
    {
        // Within ±0.5 the change is added and clamped. Beyond that, only changes pointing back
        // toward zero apply; for example, motion 0.6 ignores +0.1 but becomes 0.4 with −0.2.
        if (motion < -0.5)
        {
            if (modifier > 0)
                motion += modifier;
        }
        else if (motion > 0.5)
        {
            if (modifier < 0)
                motion += modifier;
        }
        else
        {
            motion = GameMath.Clamp(motion + modifier, -0.5, 0.5);
        }
    }

    public bool Obstructed(EntityGasBase other)
    {
        var pos = ServerPos.XYZ;
        var otherPos = other.ServerPos.XYZ;
        var x = otherPos.X - pos.X;
        var y = otherPos.Y - pos.Y;
        var z = otherPos.Z - pos.Z;
        var d = Math.Sqrt(x * x + y * y + z * z);

        // Entities closer than 0.2 are never considered obstructed.
        if (d < 0.2)
            return false;

        var mul = 1d / d;

        x *= mul;
        y *= mul;
        z *= mul;

        // Samples about every quarter block. For example, distance 1 gives 4 checks and tests
        // points at 0.25, 0.5 and 0.75 after the midpoint probe.
        int totalChecks = (int)(d * 4);

        if (totalChecks < 1) totalChecks = 1;

        var step = d / totalChecks;

        double x1 = pos.X;
        double y1 = pos.Y;
        double z1 = pos.Z;

        var middle = new Vec3d(pos.X + x * d / 2d, pos.Y + y * d / 2d, pos.Z + z * d / 2d);
        // The midpoint probe uses a radius reaching nearly to both ends, as one broad check before
        // the finer steps.
        if (GetBehavior<EntityBehaviorGasPhysics>().ProbableCollision(middle, (float)(d / 2d - 0.1))) return true;

        for (int i = 1; i < totalChecks; i++)
        {
            x1 += x * step;
            y1 += y * step;
            z1 += z * step;

            if (GetBehavior<EntityBehaviorGasPhysics>().ProbableCollision(new Vec3d(x1, y1, z1), CollisionSize * 1.6f)) return true;
        }

        return false;
    }

    public override void Ignite()
    {
        // no
    }

    public virtual bool Explosive()
    {
        return false;
    }

    public void ExplosionCheck()
    {
    }

    public float Corrosion()
    {
        return 0f;
    }

    public float Asphyxiating()
    {
        return 0f;
    }

    public virtual void OnEntityTouch(Entity entity)
    {
    }

    public virtual void OnBlockTouch(Block block)
    {
    }

    protected float FromKelvin(float kelvin)
    {
        return kelvin - 273.15f;
    }

    protected float ToKelvin(float celsius)
    {
        return celsius + 273.15f;
    }

    public float Buoyancy() { return Buoyancy(Temperature, EnvironmentTemperature, Density); }

    public static float Buoyancy(float temperature, float environmentTemperature, float density)
    {
        // The density floor prevents division by zero.
        return (temperature - environmentTemperature) / Math.Max(0.0001f, density);
    }

    public override bool IsInteractable
    {
        get { return false; }
    }
}
