// Stand-in for the game's content (Vintage Story is not available here): the entity behaviours the mod names.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent;

/// <summary>Breathing ("breathe"): HasAir is false while the entity gets no air.</summary>
public class EntityBehaviorBreathe : EntityBehavior
{
    public bool HasAir = true;

    public EntityBehaviorBreathe(Entity entity) : base(entity) { }

    public override string PropertyName() => "breathe";
}

/// <summary>An entity that carries an inventory (e.g. its gear).</summary>
public abstract class EntityBehaviorContainer : EntityBehavior
{
    protected EntityBehaviorContainer(Entity entity) : base(entity) { }

    public abstract IInventory Inventory { get; }
}
