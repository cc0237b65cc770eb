/*
 * Gives server side smoke to whatever an entity carries, wears, drops or has stuck in place, and
 * to nothing whose collectible has no smoke config. Each scheduled tick first checks that the mod
 * is enabled, the entity is alive and its chunk is loaded. It then picks the ground path for a
 * dropped item or stuck projectile, or the carrier path for an agent's hands and gear. Every
 * source runs the same three steps: look up its config, accumulate smoke, and release it from a
 * world point. That point comes from the animated pose and the config's transforms, or from eye
 * height when either is missing. Stored smoke and the last collectible are kept per source index,
 * and the static scratch buffers are rewritten on every emission.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using RealSmoke.Config;

namespace RealSmoke;

/// <summary>
/// Smoke from what an entity carries: an item held in either hand, an item
/// in its gear inventory, an item lying on the ground, or a projectile stuck
/// in place. A collectible with no <see cref="CarriedSmokeConfig"/> emits
/// nothing.
///
/// The emission point follows the server side animation pose: the hand
/// attachment points for held items and the worn item's parent element for
/// gear. The collectible's own emit offset is transformed from there. Without
/// a pose or a transform, the smoke rises from the entity's eyes.
/// </summary>
public class EntityBehaviorRealSmokeCarried : EntityBehavior {
    public const string Code = "realsmokecarried";

    private const string RightHandAttachmentCode = "RightHand";
    private const string LeftHandAttachmentCode = "LeftHand";

    // Source slots: the two hands, then one slot per gear inventory slot.
    private const int RightHandSourceIndex = 0;
    /// <summary>
    /// The ground source reuses index 0, the right hand's slot, because one entity takes either the
    /// ground path or the carrier path in the switch below. It never takes both.
    /// </summary>
    private const int LeftHandSourceIndex = 1;
    /// <summary>
    /// Gear slot n is stored at index 2 + n, so a 15 slot gear inventory needs 17 sources.
    /// </summary>
    private const int FirstGearSourceIndex = 2;
    private const int GroundSourceIndex = 0;

    // An entity that leaves its size at the default has no "Size" attribute.
    private const float DefaultEntitySize = 1f;

    /// <summary>
    /// The length of a 4x4 matrix stored as a flat array.
    /// </summary>
    private const int MatrixSize = 16;
    // Scratch buffers, and the carrier's block for the chunk check. The
    // carrier position is taken apart in place (BlockPos.Set) rather than
    // allocating one every tick.
    private static readonly float[] BodyMatrix = new float[MatrixSize];
    private static readonly float[] ItemMatrix = new float[MatrixSize];
    private static readonly Vec3d EmitPoint = new Vec3d();
    /// <summary>
    /// These statics are shared by every instance and are overwritten by each emission before they
    /// are read. An emission therefore depends on nothing left in them by another entity.
    /// </summary>
    private static readonly BlockPos CarrierBlock = new BlockPos(0);

    // The parent element a worn item is drawn at, by collectible code.
    private static readonly Dictionary<string, string> WornParentElementByCode =
        new Dictionary<string, string>();

    private ICoreServerAPI sapi;
    private EmitterTickSchedule tickSchedule;
    private RealSmoke.Smoke.Simulation.SmokeController smokeController;
    /// <summary>
    /// The delegate added to the schedule is kept here so that despawn removes that same
    /// registration.
    /// </summary>
    private Action<float> scheduledTick;

    // Stored smoke per source, and the collectible last seen there: a
    // changed collectible clears the stored smoke of its source.
    private int[] storedSmokeBySource = new int[2];
    private CollectibleObject[] collectibleBySource = new CollectibleObject[2];

    public EntityBehaviorRealSmokeCarried(Entity entity) : base(entity) { }

    public override string PropertyName() => Code;

    /// <summary>
    /// Attaches the carrying behavior to a dropped item or a projectile, but
    /// only for one whose stack is configured to smoke on the ground, which is
    /// decided once here rather than by looking at the stack every tick.
    /// </summary>
    public static void AttachIfCarryingSmoke(Entity entity, ILogger logger) {
        var config = CarriedSmokeConfig.For(
            ((entity as EntityItem)?.Itemstack ??
                (entity as IProjectile)?.ProjectileStack)?.Collectible,
            logger);
        // The same config test runs here that SourceConfig runs each tick. An item that never
        // smokes on the ground therefore gets no behavior and no tick.
        if (config == null || !config.SmokesWhen(CarriedSmokeSituation.Ground))
            return;
        // Prevents a second behavior, and so a second scheduled tick, on an entity that already
        // has one.
        if (entity.HasBehavior<EntityBehaviorRealSmokeCarried>())
            return;

        var behavior = new EntityBehaviorRealSmokeCarried(entity);
        // Initialize is called by hand here because the behavior is built in code, not from the
        // entity's properties. Attributes are null because nothing in this class reads them.
        behavior.Initialize(entity.Properties, null);
        entity.AddBehavior(behavior);
    }

    public override void Initialize(EntityProperties properties, JsonObject attributes) {
        base.Initialize(properties, attributes);
        sapi = entity.Api as ICoreServerAPI;
        // On the client sapi is null and nothing is scheduled, which leaves tickSchedule null for
        // the null-conditional removal on despawn.
        if (sapi == null)
            return;

        var modSystem = sapi.ModLoader.GetModSystem<ModSystem>(true);
        tickSchedule = modSystem.EmitterTickSchedule;
        smokeController = modSystem.SmokeController;
        scheduledTick = OnScheduledTick;
        tickSchedule.Add(scheduledTick);
    }

    public override void OnEntityDespawn(EntityDespawnData despawn) {
        tickSchedule?.Remove(scheduledTick);
        base.OnEntityDespawn(despawn);
    }

    private void OnScheduledTick(float deltaTime) {
        if (!RealSmokeConfig.Instance.Enabled || !entity.Alive)
            return;
        // BlockPos.Set reuses the static CarrierBlock, so this check allocates nothing. An entity
        // in a chunk that is not fully loaded gives no smoke that tick.
        if (!sapi.World.IsFullyLoadedChunk(CarrierBlock.Set(
                entity.Pos.X, entity.Pos.Y, entity.Pos.Z))) {
            return;
        }

        switch (entity) {
            // Cases are tried in order. A dropped item or projectile that is still moving skips
            // its case and keeps its stored smoke until it settles.
            case EntityItem entityItem when entity.OnGround:
                EmitFromGround(entityItem.Itemstack);
                break;

            // A projectile smokes once it is stuck in place.
            case IProjectile projectile when projectile.Stuck:
                EmitFromGround(projectile.ProjectileStack);
                break;

            case EntityAgent agent:
                EmitFromCarrier(agent);
                break;
        }
    }

    /// <summary>
    /// An item on the ground: smoke from its emit offset, placed through its
    /// ground transform.
    /// </summary>
    private void EmitFromGround(ItemStack stack) {
        var config = SourceConfig(GroundSourceIndex, stack, CarriedSmokeSituation.Ground);
        if (config == null || !Accumulate(GroundSourceIndex, config))
            return;

        // With no ground transform in the config, the smoke rises from eye height.
        var transform = config.GroundTransform;
        if (transform == null) {
            SetEyePoint();
        }
        else {
            CarriedSmokePlacement.LoadGroundItemMatrix(ItemMatrix, transform);
            SetPointFrom(ItemMatrix, config);
        }

        Release(GroundSourceIndex, config);
    }

    /// <summary>
    /// The hands, over the animated attachment pose of each, and every slot
    /// of the gear inventory, over the pose of the element it is worn at.
    /// </summary>
    private void EmitFromCarrier(EntityAgent agent) {
        EmitFromHand(agent.RightHandItemSlot, RightHandSourceIndex, RightHandAttachmentCode);
        EmitFromHand(agent.LeftHandItemSlot, LeftHandSourceIndex, LeftHandAttachmentCode);

        var gearInventory = GearInventory(agent);
        if (gearInventory == null)
            return;

        // The gear inventory's size can vary between entities and over time, so capacity is
        // checked on every tick before indexing.
        EnsureSourceCapacity(FirstGearSourceIndex + gearInventory.Count);
        for (int slotId = 0; slotId < gearInventory.Count; slotId++)
            EmitFromGear(gearInventory[slotId]?.Itemstack, FirstGearSourceIndex + slotId);
    }

    /// <summary>
    /// One held item, at the hand's attachment pose and the collectible's
    /// hand transform (the off-hand transform for the left hand). A skill
    /// slot holds nothing that smokes.
    /// </summary>
    private void EmitFromHand(ItemSlot slot, int sourceIndex, string attachmentCode) {
        // A skill slot is treated as empty. SourceConfig then sees a null collectible and clears
        // whatever this hand had stored.
        var stack = slot is ItemSlotSkill ? null : slot?.Itemstack;
        var config = SourceConfig(sourceIndex, stack, CarriedSmokeSituation.Held);
        if (config == null || !Accumulate(sourceIndex, config))
            return;

        var transform = sourceIndex == LeftHandSourceIndex
            ? config.OffHandTransform
            : config.HandTransform;
        // The pattern needs a pose that has a non-null AttachPoint. A missing animator, a missing
        // pose, a missing attach point or a missing transform each sends the smoke to the eye
        // point.
        if (PosedAnimator()?.GetAttachmentPointPose(attachmentCode) is not {
                AttachPoint: { } attachPoint, AnimModelMatrix: var animatedMatrix
        } || transform == null) {
            SetEyePoint();
        }
        else {
            LoadCarrierBodyMatrix();
            CarriedSmokePlacement.LoadHeldItemMatrix(
                ItemMatrix, BodyMatrix, animatedMatrix, attachPoint, transform);
            SetPointFrom(ItemMatrix, config);
        }

        Release(sourceIndex, config);
    }

    /// <summary>
    /// One gear item, over the animated pose of the configured element
    /// (<see cref="CarriedSmokeConfig.Element"/>), or else of the first step
    /// parent its wearable shape names (<see cref="WornParentElement"/>).
    /// </summary>
    private void EmitFromGear(ItemStack stack, int sourceIndex) {
        var config = SourceConfig(sourceIndex, stack, CarriedSmokeSituation.Worn);
        if (config == null || !Accumulate(sourceIndex, config))
            return;

        // A configured Element overrides the step parent read from the wearable shape.
        string parent = config.Element ?? WornParentElement(stack);
        // A null parent name skips the pose lookup entirely. The lookup ignores case, so "Head"
        // and "head" find the same element.
        if ((parent == null
                ? null
                : PosedAnimator()?.GetPosebyName(parent, StringComparison.InvariantCultureIgnoreCase))
                is not { AnimModelMatrix: var animatedMatrix }) {
            SetEyePoint();
        }
        else {
            LoadCarrierBodyMatrix();
            CarriedSmokePlacement.LoadWornItemMatrix(
                ItemMatrix, BodyMatrix, animatedMatrix);
            SetPointFrom(ItemMatrix, config);
        }

        Release(sourceIndex, config);
    }

    /// <summary>
    /// The collectible's config, or null when it emits nothing in this
    /// situation. The stored smoke of a source whose collectible changed is
    /// cleared.
    /// </summary>
    private CarriedSmokeConfig SourceConfig(
        int sourceIndex, ItemStack stack, CarriedSmokeSituation situation) {
        var collectible = stack?.Collectible;
        // Reference equality on the collectible object: swapping to another stack of the same item
        // keeps the stored smoke, while swapping to a different item resets it to zero. The reset
        // also happens when the new item does not smoke at all.
        if (!ReferenceEquals(collectibleBySource[sourceIndex], collectible)) {
            collectibleBySource[sourceIndex] = collectible;
            storedSmokeBySource[sourceIndex] = 0;
        }
        var config = CarriedSmokeConfig.For(
            collectible, sapi.Logger);
        if (config == null || !config.SmokesWhen(situation))
            return null;
        if (CarriedSmokeConfig.IsSituationDisabled(
                situation, RealSmokeConfig.Instance.DisableEquippedEmitters)) {
            return null;
        }
        // The small emitter test uses the config's raw production, before the global multiplier is
        // applied.
        if (RealSmokeConfig.Instance.DisableSmallEmitters &&
            SmokeUtils.IsSmallEmitter(config.SmokeProduction)) {
            return null;
        }
        return config;
    }

    /// <summary>
    /// Credits one tick's smoke to a source, capped at what one emission can
    /// hold.
    /// </summary>
    private bool Accumulate(int sourceIndex, CarriedSmokeConfig config) =>
        SmokeUtils.AccumulateCappedAtOneParcel(
            ref storedSmokeBySource[sourceIndex],
            config.SmokeProduction,
            RealSmokeConfig.Instance.SmokeMultiplier,
            sapi.World.Rand.NextSingle);

    /// <summary>
    /// Vents a source's stored smoke from EmitPoint, with the remainder
    /// carried to the next tick.
    /// </summary>
    private void Release(int sourceIndex, CarriedSmokeConfig config) =>
        SmokeUtils.TryVentFromMovingSource(
            sapi.World.BlockAccessor,
            smokeController,
            sapi.World.Rand,
            EmitPoint,
            entity.Pos.Motion,
            config.SmokeTemperature,
            ref storedSmokeBySource[sourceIndex]);

    /// <summary>
    /// The entity's animator, but only when the entity keeps its poses on the
    /// server (<see cref="Entity.requirePosesOnServer"/>).
    /// </summary>
    private IAnimator PosedAnimator() =>
        entity.requirePosesOnServer ? entity.AnimManager?.Animator : null;

    /// <summary>
    /// The entity's body matrix from its body yaw, its shape's Y rotation
    /// and its size (see <see cref="CarriedSmokePlacement.LoadBodyMatrix"/>).
    /// </summary>
    private void LoadCarrierBodyMatrix() {
        // Non-agents pass 0 for the server body yaw, and CarrierBodyYaw chooses between it and
        // Pos.Yaw depending on whether the carrier is a player.
        float bodyYaw = CarriedSmokePlacement.CarrierBodyYaw(
            entity is EntityPlayer, (entity as EntityAgent)?.BodyYawServer ?? 0,
            entity.Pos.Yaw);
        EntityClientProperties client = entity.Properties.Client;
        CarriedSmokePlacement.LoadBodyMatrix(BodyMatrix,
            bodyYaw, client?.Shape?.rotateY ?? 0, client?.Size ?? DefaultEntitySize);
    }

    /// <summary>Transforms the collectible's offset into the world point.</summary>
    private void SetPointFrom(float[] itemMatrix, CarriedSmokeConfig config) {
        // The transformed offsets are relative to the entity position. A point that fails to
        // transform falls back to eye height.
        if (!CarriedSmokePlacement.TryTransformModelPoint(
                itemMatrix, config.EmitFrom,
                out double dx, out double dy, out double dz)) {
            SetEyePoint();
            return;
        }
        EmitPoint.Set(entity.Pos.X + dx, entity.Pos.Y + dy, entity.Pos.Z + dz);
    }

    /// <summary>
    /// The fallback point: at the entity's own eye height.
    /// </summary>
    private void SetEyePoint() =>
        EmitPoint.Set(entity.Pos.X, entity.Pos.Y + entity.LocalEyePos.Y, entity.Pos.Z);

    private void EnsureSourceCapacity(int sourceCount) {
        // The arrays only grow. Array.Resize keeps the existing values and fills new slots with
        // zero and null, so new gear sources start empty.
        if (storedSmokeBySource.Length >= sourceCount)
            return;
        Array.Resize(ref storedSmokeBySource, sourceCount);
        Array.Resize(ref collectibleBySource, sourceCount);
    }

    /// <summary>
    /// The carrier's gear inventory: a player's own "character" inventory
    /// from its inventory manager, and the <see cref="EntityBehaviorContainer"/>
    /// inventory on anything else that carries one.
    /// </summary>
    private static IInventory GearInventory(EntityAgent agent) {
        // A player's gear comes from the character inventory. Any other agent uses its container
        // behavior; with neither, GearInventory returns null and only the hands emit.
        if (agent is EntityPlayer player) {
            return player.Player?.InventoryManager
                ?.GetOwnInventory(GlobalConstants.characterInvClassName);
        }
        return agent.GetBehavior<EntityBehaviorContainer>()?.Inventory;
    }

    private string WornParentElement(ItemStack stack) {
        // The cache is keyed by the collectible's full code string, so every stack of one item
        // shares a single lookup.
        string code = stack.Collectible.Code.ToString();
        if (WornParentElementByCode.TryGetValue(code, out string parent))
            return parent;

        parent = FirstStepParentName(WearableShape(stack));
        WornParentElementByCode[code] = parent;
        return parent;
    }

    private Shape WearableShape(ItemStack stack) {
        var collectible = stack.Collectible;
        // The attachable's shape is preferred, then the item's shape, then the block's. The base
        // path is given the "shapes/" prefix and ".json" suffix only when they are not already
        // present.
        var composite = IAttachableToEntity.FromCollectible(collectible)
            ?.GetAttachedShape(stack, string.Empty) ??
            ((collectible as Item)?.Shape ?? (collectible as Block)?.Shape);
        return composite?.Base == null
            ? null
            : Shape.TryGet(sapi, composite.Base.CopyWithPathPrefixAndAppendixOnce("shapes/", ".json"));
    }

    /// <summary>
    /// The first step parent name among the shape's elements, or null when
    /// none names one.
    /// </summary>
    private static string FirstStepParentName(Shape shape) {
        if (shape?.Elements == null)
            return null;
        // Only top level elements are searched, in file order, and the first non-empty step parent
        // wins.
        foreach (var element in shape.Elements) {
            if (!string.IsNullOrEmpty(element.StepParentName))
                return element.StepParentName;
        }
        return null;
    }
}
