/*
 * Keeps every live smoke parcel in a structure-of-arrays layout with one array per field, packed
 * so that dense indices 0 to Count-1 are all live. Callers hold SmokeParcelHandle values made of a
 * slot id and a generation. slotToDense and denseToSlot translate between the stable slot and the
 * moving dense index, and the generation rejects handles to removed parcels. Creation pops a slot
 * from a free stack, removal swaps the last dense parcel into the hole, and the cap evicts by
 * smallest Amount. Per-step simulation code reads and writes the arrays directly by dense index,
 * while other callers go through handles and SmokeParcelState copies.
 */
using System;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;
public sealed class SmokeParcelStore
{
    /// <summary>
    /// Per-parcel arrays are all indexed by dense index and all have length Capacity. Only entries
    /// below Count are live; the rest keep stale data.
    /// </summary>
    private double[] positionsX;
    private double[] positionsY;
    private double[] positionsZ;
    private double[] velocitiesX;
    private double[] velocitiesY;
    private double[] velocitiesZ;
    private double[] previousPositionsX;
    private double[] previousPositionsY;
    private double[] previousPositionsZ;
    private float[] amounts;
    private float[] energies;
    private float[] carbonContents;
    private float[] moistureContents;
    private float[] unburntContents;
    private float[] lifetimes;
    private float[] sourceBlockHeights;
    private int[] highestBlockHeightsReached;
    private bool[] outsideStates;
    private bool[] semiporousStates;
    private float[] environmentTemperatures;
    private bool[] collisionStates;
    private float[] dissipationTimes;
    private float[] spreadTimes;
    /// <summary>
    /// long.MinValue marks a parcel that has not been anchored yet, and UpdateAnchor replaces it
    /// with the current step.
    /// </summary>
    private long[] anchoredAtSteps;
    /// <summary>
    /// These hold the position recorded when the parcel was last anchored, and UpdateAnchor
    /// measures movement from here.
    /// </summary>
    private double[] anchorsX;
    private double[] anchorsY;
    private double[] anchorsZ;
    /// <summary>
    /// Pin coordinates come from SmokeParcelStagnation.PinCoordinate, and stepsSincePinned counts
    /// the steps since the last re-pin.
    /// </summary>
    private short[] pinsX;
    private short[] pinsY;
    private short[] pinsZ;
    private byte[] stepsSincePinned;
    private byte[] windShelteredSteps;
    /// <summary>
    /// Maps a slot id to its dense index, or to -1 for a free slot. denseToSlot is its inverse over
    /// the live range.
    /// </summary>
    private int[] slotToDense;
    private int[] denseToSlot;
    /// <summary>
    /// Bumped on every removal so that handles to the old occupant stop matching.
    /// </summary>
    private uint[] generations;
    /// <summary>
    /// Stack of free slot ids whose top is freeSlots[freeSlotCount - 1].
    /// </summary>
    private int[] freeSlots;
    private int freeSlotCount;

    /// <summary>
    /// Allocated length of every array; it only grows.
    /// </summary>
    public int Capacity { get; private set; }

    /// <summary>
    /// Cap on Count enforced by TryCreate. It can be below Capacity, and zero blocks all creation.
    /// </summary>
    public int CapacityLimit { get; private set; }

    /// <summary>
    /// Number of live parcels, which occupy dense indices 0 to Count-1.
    /// </summary>
    public int Count { get; private set; }

    /// <summary>
    /// Rejects zero or negative sizes. Free slots are stacked in descending order, so slot 0 sits
    /// on top and slots are handed out 0, 1, 2 and so on; for capacity 3, freeSlots is {2, 1, 0}.
    /// </summary>
    public SmokeParcelStore(int capacity)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException("capacity");
        Capacity = capacity;
        positionsX = new double[capacity];
        positionsY = new double[capacity];
        positionsZ = new double[capacity];
        velocitiesX = new double[capacity];
        velocitiesY = new double[capacity];
        velocitiesZ = new double[capacity];
        previousPositionsX = new double[capacity];
        previousPositionsY = new double[capacity];
        previousPositionsZ = new double[capacity];
        amounts = new float[capacity];
        energies = new float[capacity];
        carbonContents = new float[capacity];
        moistureContents = new float[capacity];
        unburntContents = new float[capacity];
        lifetimes = new float[capacity];
        sourceBlockHeights = new float[capacity];
        highestBlockHeightsReached = new int[capacity];
        outsideStates = new bool[capacity];
        semiporousStates = new bool[capacity];
        environmentTemperatures = new float[capacity];
        collisionStates = new bool[capacity];
        dissipationTimes = new float[capacity];
        spreadTimes = new float[capacity];
        anchoredAtSteps = new long[capacity];
        anchorsX = new double[capacity];
        anchorsY = new double[capacity];
        anchorsZ = new double[capacity];
        pinsX = new short[capacity];
        pinsY = new short[capacity];
        pinsZ = new short[capacity];
        stepsSincePinned = new byte[capacity];
        windShelteredSteps = new byte[capacity];
        slotToDense = new int[capacity];
        denseToSlot = new int[capacity];
        generations = new uint[capacity];
        freeSlots = new int[capacity];
        // Marks every slot as free before any parcel is created.
        Array.Fill(slotToDense, -1);
        for (int i = 0; i < capacity; i++)
        {
            freeSlots[i] = capacity - i - 1;
        }

        freeSlotCount = capacity;
        CapacityLimit = capacity;
    }

    /// <summary>
    /// Grows all arrays to the new size and keeps slot ids and dense indices, so existing handles
    /// stay valid. A smaller or equal size does nothing. Array.Resize allocates new arrays, so
    /// references taken earlier through the internal accessors point at the old arrays afterwards.
    /// </summary>
    public void EnsureCapacity(int capacity)
    {
        if (capacity <= Capacity) return;
        int oldCapacity = Capacity;
        Array.Resize(ref positionsX, capacity);
        Array.Resize(ref positionsY, capacity);
        Array.Resize(ref positionsZ, capacity);
        Array.Resize(ref velocitiesX, capacity);
        Array.Resize(ref velocitiesY, capacity);
        Array.Resize(ref velocitiesZ, capacity);
        Array.Resize(ref previousPositionsX, capacity);
        Array.Resize(ref previousPositionsY, capacity);
        Array.Resize(ref previousPositionsZ, capacity);
        Array.Resize(ref amounts, capacity);
        Array.Resize(ref energies, capacity);
        Array.Resize(ref carbonContents, capacity);
        Array.Resize(ref moistureContents, capacity);
        Array.Resize(ref unburntContents, capacity);
        Array.Resize(ref lifetimes, capacity);
        Array.Resize(ref sourceBlockHeights, capacity);
        Array.Resize(ref highestBlockHeightsReached, capacity);
        Array.Resize(ref outsideStates, capacity);
        Array.Resize(ref semiporousStates, capacity);
        Array.Resize(ref environmentTemperatures, capacity);
        Array.Resize(ref collisionStates, capacity);
        Array.Resize(ref dissipationTimes, capacity);
        Array.Resize(ref spreadTimes, capacity);
        Array.Resize(ref anchoredAtSteps, capacity);
        Array.Resize(ref anchorsX, capacity);
        Array.Resize(ref anchorsY, capacity);
        Array.Resize(ref anchorsZ, capacity);
        Array.Resize(ref pinsX, capacity);
        Array.Resize(ref pinsY, capacity);
        Array.Resize(ref pinsZ, capacity);
        Array.Resize(ref stepsSincePinned, capacity);
        Array.Resize(ref windShelteredSteps, capacity);
        Array.Resize(ref slotToDense, capacity);
        Array.Resize(ref denseToSlot, capacity);
        Array.Resize(ref generations, capacity);
        Array.Resize(ref freeSlots, capacity);
        // Only the new tail needs -1, because old slots keep their mappings.
        Array.Fill(slotToDense, -1, oldCapacity, capacity - oldCapacity);
        // Pushing from the top down leaves oldCapacity on top of the stack. New slots are
        // therefore also handed out in ascending order, after any slots that were already free.
        for (int i = capacity - 1; i >= oldCapacity; i--)
        {
            freeSlots[freeSlotCount++] = i;
        }

        Capacity = capacity;
        // Growing resets the cap to the full new size, so SetCapacityLimit must assign its own
        // limit after calling this.
        CapacityLimit = capacity;
    }

    // Sets the parcel cap; the parcels with the smallest Amount are dropped so at
    // most `capacity` remain. Returns how many were evicted.
    public int SetCapacityLimit(int capacity)
    {
        // The arrays grow to at least the limit but never shrink. A limit of 0 asks for 1, which
        // is always already met.
        if (capacity < 0) throw new ArgumentOutOfRangeException("capacity");
        EnsureCapacity(Math.Max(capacity, 1));
        // Must follow EnsureCapacity, which resets CapacityLimit whenever it grows.
        CapacityLimit = capacity;
        return EvictSmallestDownTo(capacity);
    }

    // Removes the Count - remainingCount parcels with the smallest Amount. Dense
    // indices are sorted by amount, so the first `excess` are evicted.
    private int EvictSmallestDownTo(int remainingCount)
    {
        // Example: Count 10 and remainingCount 7 give excess 3. A remainingCount above Count gives
        // 0, and nothing is touched.
        int excess = Math.Max(Count - remainingCount, 0);
        if (excess == 0) return 0;
        var denseIndices = new int[Count];
        for (int i = 0; i < Count; i++)
        {
            denseIndices[i] = i;
        }

        // Sorts a copy of the live amounts and carries the dense indices along, so the stored
        // arrays keep their order. After the sort, denseIndices[0] is the parcel with the smallest
        // Amount.
        Array.Sort(amounts[..Count], denseIndices);
        // Handles are collected before any removal because each Remove moves the last parcel into
        // the removed dense index. That would make the remaining sorted dense indices point at
        // other parcels, while handles survive the move.
        SmokeParcelHandle[] evictions = new SmokeParcelHandle[excess];
        for (int i = 0; i < excess; i++)
        {
            evictions[i] = GetHandleAtDenseIndex(denseIndices[i]);
        }

        foreach (SmokeParcelHandle evicted in evictions)
        {
            Remove(evicted);
        }

        return excess;
    }

    /// <summary>
    /// Direct array views for bulk per-step updates by dense index; only indices below Count are
    /// meaningful.
    /// </summary>
    internal float[] Amounts => amounts;

    internal float[] Energies => energies;

    internal float[] CarbonContents => carbonContents;

    internal float[] MoistureContents => moistureContents;

    internal float[] UnburntContents => unburntContents;

    internal float[] Lifetimes => lifetimes;

    internal float[] SourceBlockHeights => sourceBlockHeights;

    internal int[] HighestBlockHeightsReached => highestBlockHeightsReached;

    internal bool[] OutsideStates => outsideStates;

    internal bool[] SemiporousStates => semiporousStates;

    internal float[] EnvironmentTemperatures => environmentTemperatures;

    internal bool[] CollisionStates => collisionStates;

    internal float[] DissipationTimes => dissipationTimes;

    internal float[] SpreadTimes => spreadTimes;

    internal long[] AnchoredAtSteps => anchoredAtSteps;

    internal byte[] StepsSincePinned => stepsSincePinned;

    internal byte[] WindShelteredSteps => windShelteredSteps;

    /// <summary>
    /// When the cap is reached, the parcel with the smallest Amount is evicted first, even if the
    /// new parcel is smaller. Returns false with SmokeParcelHandle.Invalid when the cap is zero or
    /// no slot is free.
    /// </summary>
    public bool TryCreate(SmokeParcelState state, out SmokeParcelHandle handle)
    {
        handle = SmokeParcelHandle.Invalid;
        if (CapacityLimit == 0) return false;
        // Evicts until Count is below the cap, so there is room for the new parcel.
        while (Count >= CapacityLimit)
        {
            Remove(GetHandleAtDenseIndex(DenseIndexOfSmallestAmount()));
        }

        // This can still fail when Count is under the cap but every remaining slot has been
        // retired by generation wrap-around in Remove.
        if (freeSlotCount == 0) return false;
        int slotId = freeSlots[--freeSlotCount];
        // The new parcel takes the first index past the live range, which keeps the dense arrays
        // packed.
        int denseIndex = Count++;
        slotToDense[slotId] = denseIndex;
        denseToSlot[denseIndex] = slotId;
        // WriteDense must come first because Anchor and Pin read the position it writes. Anchor
        // then overwrites the AnchoredAtStep taken from state with the long.MinValue not-anchored
        // marker.
        WriteDense(denseIndex, state);
        Anchor(denseIndex, SmokeParcelStagnation.Unanchored);
        Pin(denseIndex);
        // The handle pairs the slot with its current generation, which stays unchanged until this
        // parcel is removed.
        handle = new SmokeParcelHandle((uint)slotId, generations[slotId]);
        return true;
    }

    public bool Contains(SmokeParcelHandle handle) => TryGetDenseIndex(handle, out _);

    /// <summary>
    /// Returns a copy: later changes in the store do not show in it, and changes to it take effect
    /// only through TrySet.
    /// </summary>
    public bool TryGet(SmokeParcelHandle handle, out SmokeParcelState state)
    {
        if (!TryGetDenseIndex(handle, out int denseIndex))
        {
            state = default(SmokeParcelState);
            return false;
        }

        state = ReadDense(denseIndex);
        return true;
    }

    // Reads the replicated components straight from the arrays without building
    // a full SmokeParcelState.
    public bool TryGetReplicationSource(SmokeParcelHandle handle, out SmokeParcelReplicationSource source)
    {
        if (!TryGetDenseIndex(handle, out int denseIndex))
        {
            source = default(SmokeParcelReplicationSource);
            return false;
        }

        source = new SmokeParcelReplicationSource(
            positionsX[denseIndex],
            positionsY[denseIndex],
            positionsZ[denseIndex],
            velocitiesX[denseIndex],
            velocitiesY[denseIndex],
            velocitiesZ[denseIndex],
            amounts[denseIndex],
            energies[denseIndex],
            carbonContents[denseIndex],
            moistureContents[denseIndex],
            unburntContents[denseIndex],
            outsideStates[denseIndex],
            environmentTemperatures[denseIndex],
            sourceBlockHeights[denseIndex],
            highestBlockHeightsReached[denseIndex],
            semiporousStates[denseIndex]);
        return true;
    }

    /// <summary>
    /// Overwrites every field carried by SmokeParcelState, including AnchoredAtStep and
    /// WindShelteredSteps, but leaves the anchor position, pin and pinned-step counter as they
    /// were. Returns false for a stale or unknown handle.
    /// </summary>
    public bool TrySet(SmokeParcelHandle handle, SmokeParcelState state)
    {
        if (!TryGetDenseIndex(handle, out int denseIndex))
        {
            return false;
        }

        WriteDense(denseIndex, state);
        return true;
    }

    /// <summary>
    /// Swap-remove: the last dense parcel is copied into the hole so that live entries stay packed.
    /// Only the moved parcel's dense index changes, and its handle stays valid. Example: with Count
    /// 5, removing dense index 1 copies dense 4 into 1, and Count becomes 4.
    /// </summary>
    public bool Remove(SmokeParcelHandle handle)
    {
        if (!TryGetDenseIndex(handle, out int denseIndex))
        {
            return false;
        }

        int slotId = (int)handle.SlotId;
        int lastDenseIndex = --Count;
        if (denseIndex != lastDenseIndex)
        {
            CopyDense(lastDenseIndex, denseIndex);
            int movedSlotId = denseToSlot[lastDenseIndex];
            denseToSlot[denseIndex] = movedSlotId;
            // Both maps are updated so that they agree for the moved parcel.
            slotToDense[movedSlotId] = denseIndex;
        }

        // Freeing the slot and then bumping its generation makes every existing handle to it fail
        // TryGetDenseIndex.
        slotToDense[slotId] = -1;
        unchecked
        {
            generations[slotId]++;
        }

        // After 2^32 removals the generation wraps to 0, the value a fresh slot starts with. Such
        // a slot is left off the free stack for good, so it is never handed out again.
        if (generations[slotId] != 0)
        {
            freeSlots[freeSlotCount++] = slotId;
        }

        return true;
    }

    /// <summary>
    /// Linear scan of the live amounts. On ties the lowest dense index wins because the comparison
    /// is strict. It returns 0 for an empty store, so callers must ensure Count is at least 1.
    /// </summary>
    private int DenseIndexOfSmallestAmount()
    {
        int smallest = 0;
        for (int i = 1; i < Count; i++)
        {
            if (amounts[i] < amounts[smallest])
            {
                smallest = i;
            }
        }

        return smallest;
    }

    /// <summary>
    /// Rebuilds the current handle for a live dense index and throws if the index is not below
    /// Count.
    /// </summary>
    internal SmokeParcelHandle GetHandleAtDenseIndex(int denseIndex)
    {
        CheckDenseIndex(denseIndex);
        int slotId = denseToSlot[denseIndex];
        return new SmokeParcelHandle((uint)slotId, generations[slotId]);
    }

    internal void GetPosition(int denseIndex, out double x, out double y, out double z)
    {
        CheckDenseIndex(denseIndex);
        x = positionsX[denseIndex];
        y = positionsY[denseIndex];
        z = positionsZ[denseIndex];
    }

    internal void SetPosition(int denseIndex, double x, double y, double z)
    {
        CheckDenseIndex(denseIndex);
        positionsX[denseIndex] = x;
        positionsY[denseIndex] = y;
        positionsZ[denseIndex] = z;
    }

    internal void GetVelocity(int denseIndex, out double x, out double y, out double z)
    {
        CheckDenseIndex(denseIndex);
        x = velocitiesX[denseIndex];
        y = velocitiesY[denseIndex];
        z = velocitiesZ[denseIndex];
    }

    internal void SetVelocity(int denseIndex, double x, double y, double z)
    {
        CheckDenseIndex(denseIndex);
        velocitiesX[denseIndex] = x;
        velocitiesY[denseIndex] = y;
        velocitiesZ[denseIndex] = z;
    }

    /// <summary>
    /// Per-step stagnation bookkeeping. The anchor is re-taken at currentStep when the parcel was
    /// never anchored or SmokeParcelStagnation.HasLeftAnchor reports a large enough offset from it.
    /// Independently, the pin is re-based and its counter reset when HasLeftPin reports the
    /// position has left it; otherwise CountPinnedStep advances the counter.
    /// </summary>
    internal void UpdateAnchor(int denseIndex, long currentStep)
    {
        CheckDenseIndex(denseIndex);
        bool hasLeftAnchor = SmokeParcelStagnation.HasLeftAnchor(
            positionsX[denseIndex] - anchorsX[denseIndex],
            positionsY[denseIndex] - anchorsY[denseIndex],
            positionsZ[denseIndex] - anchorsZ[denseIndex]);
        if (anchoredAtSteps[denseIndex] == SmokeParcelStagnation.Unanchored || hasLeftAnchor)
        {
            Anchor(denseIndex, currentStep);
        }

        if (SmokeParcelStagnation.HasLeftPin(
            pinsX[denseIndex], pinsY[denseIndex], pinsZ[denseIndex],
            positionsX[denseIndex], positionsY[denseIndex], positionsZ[denseIndex]))
        {
            Pin(denseIndex);
            return;
        }

        stepsSincePinned[denseIndex] = SmokeParcelStagnation.CountPinnedStep(stepsSincePinned[denseIndex]);
    }

    // Re-bases the pin at the parcel's current position.
    private void Pin(int denseIndex)
    {
        stepsSincePinned[denseIndex] = 0;
        pinsX[denseIndex] = SmokeParcelStagnation.PinCoordinate(positionsX[denseIndex]);
        pinsY[denseIndex] = SmokeParcelStagnation.PinCoordinate(positionsY[denseIndex]);
        pinsZ[denseIndex] = SmokeParcelStagnation.PinCoordinate(positionsZ[denseIndex]);
    }

    /// <summary>
    /// Records the current stored position as the anchor, so the position must be written before
    /// this is called.
    /// </summary>
    private void Anchor(int denseIndex, long anchoredAtStep)
    {
        anchoredAtSteps[denseIndex] = anchoredAtStep;
        anchorsX[denseIndex] = positionsX[denseIndex];
        anchorsY[denseIndex] = positionsY[denseIndex];
        anchorsZ[denseIndex] = positionsZ[denseIndex];
    }

    internal void SetPreviousPosition(int denseIndex, double x, double y, double z)
    {
        CheckDenseIndex(denseIndex);
        previousPositionsX[denseIndex] = x;
        previousPositionsY[denseIndex] = y;
        previousPositionsZ[denseIndex] = z;
    }

    /// <summary>
    /// Handle-based lookups return zeros and false for stale or unknown handles.
    /// </summary>
    internal bool TryGetPosition(SmokeParcelHandle handle, out double x, out double y, out double z)
    {
        if (!TryGetDenseIndex(handle, out int denseIndex))
        {
            x = 0.0;
            y = 0.0;
            z = 0.0;
            return false;
        }

        GetPosition(denseIndex, out x, out y, out z);
        return true;
    }

    internal bool TryGetAmount(SmokeParcelHandle handle, out float amount)
    {
        if (!TryGetDenseIndex(handle, out int denseIndex))
        {
            amount = 0f;
            return false;
        }

        amount = amounts[denseIndex];
        return true;
    }

    /// <summary>
    /// Dense indices are valid only from 0 to Count-1, because slots past Count hold stale data.
    /// </summary>
    private void CheckDenseIndex(int denseIndex)
    {
        if (denseIndex < 0 || denseIndex >= Count)
        {
            throw new ArgumentOutOfRangeException("denseIndex");
        }
    }

    /// <summary>
    /// The range check comes first so that slotToDense is never indexed out of bounds. Success then
    /// needs both a live slot and a matching generation. On a generation mismatch the out value can
    /// be a real dense index even though false is returned, so it may only be used when the result
    /// is true.
    /// </summary>
    internal bool TryGetDenseIndex(SmokeParcelHandle handle, out int denseIndex)
    {
        if (handle.SlotId >= Capacity)
        {
            denseIndex = -1;
            return false;
        }

        denseIndex = slotToDense[(int)handle.SlotId];
        return denseIndex >= 0 && generations[(int)handle.SlotId] == handle.Generation;
    }

    private SmokeParcelState ReadDense(int denseIndex)
    {
        return ReadDense(denseIndex, new FastVec3d(positionsX[denseIndex], positionsY[denseIndex], positionsZ[denseIndex]), new FastVec3d(velocitiesX[denseIndex], velocitiesY[denseIndex], velocitiesZ[denseIndex]), new FastVec3d(previousPositionsX[denseIndex], previousPositionsY[denseIndex], previousPositionsZ[denseIndex]));
    }

    /// <summary>
    /// Uses the given vectors instead of the stored ones; every other field comes from the arrays
    /// at denseIndex.
    /// </summary>
    internal SmokeParcelState ReadDense(int denseIndex, FastVec3d position, FastVec3d velocity, FastVec3d previousPosition)
    {
        return new SmokeParcelState(position, velocity, previousPosition, amounts[denseIndex], energies[denseIndex], carbonContents[denseIndex], moistureContents[denseIndex], unburntContents[denseIndex], lifetimes[denseIndex], sourceBlockHeights[denseIndex], highestBlockHeightsReached[denseIndex], outsideStates[denseIndex], semiporousStates[denseIndex], environmentTemperatures[denseIndex], collisionStates[denseIndex], dissipationTimes[denseIndex], spreadTimes[denseIndex])
        {
            AnchoredAtStep = anchoredAtSteps[denseIndex],
            WindShelteredSteps = windShelteredSteps[denseIndex]
        };
    }

    /// <summary>
    /// Writes only the fields in SmokeParcelState. The anchor position, pin and stepsSincePinned
    /// exist only in the store and change only through Anchor, Pin and UpdateAnchor.
    /// </summary>
    private void WriteDense(int denseIndex, SmokeParcelState state)
    {
        WriteVector(positionsX, positionsY, positionsZ, denseIndex, state.Position);
        WriteVector(velocitiesX, velocitiesY, velocitiesZ, denseIndex, state.Velocity);
        WriteVector(previousPositionsX, previousPositionsY, previousPositionsZ, denseIndex, state.PreviousPosition);
        amounts[denseIndex] = state.Amount;
        energies[denseIndex] = state.Energy;
        carbonContents[denseIndex] = state.CarbonContent;
        moistureContents[denseIndex] = state.MoistureContent;
        unburntContents[denseIndex] = state.UnburntContent;
        lifetimes[denseIndex] = state.Lifetime;
        sourceBlockHeights[denseIndex] = state.SourceBlockHeight;
        highestBlockHeightsReached[denseIndex] = state.HighestBlockHeightReached;
        outsideStates[denseIndex] = state.IsOutside;
        semiporousStates[denseIndex] = state.IsSemiporous;
        environmentTemperatures[denseIndex] = state.EnvironmentTemperature;
        collisionStates[denseIndex] = state.HasCollided;
        dissipationTimes[denseIndex] = state.TimeSinceDissipation;
        spreadTimes[denseIndex] = state.TimeSinceSpread;
        anchoredAtSteps[denseIndex] = state.AnchoredAtStep;
        windShelteredSteps[denseIndex] = state.WindShelteredSteps;
    }

    /// <summary>
    /// Copies every per-parcel array, including the anchor and pin data that WriteDense leaves
    /// alone, so a parcel moved by Remove keeps its full state.
    /// </summary>
    private void CopyDense(int sourceDenseIndex, int destinationDenseIndex)
    {
        positionsX[destinationDenseIndex] = positionsX[sourceDenseIndex];
        positionsY[destinationDenseIndex] = positionsY[sourceDenseIndex];
        positionsZ[destinationDenseIndex] = positionsZ[sourceDenseIndex];
        velocitiesX[destinationDenseIndex] = velocitiesX[sourceDenseIndex];
        velocitiesY[destinationDenseIndex] = velocitiesY[sourceDenseIndex];
        velocitiesZ[destinationDenseIndex] = velocitiesZ[sourceDenseIndex];
        previousPositionsX[destinationDenseIndex] = previousPositionsX[sourceDenseIndex];
        previousPositionsY[destinationDenseIndex] = previousPositionsY[sourceDenseIndex];
        previousPositionsZ[destinationDenseIndex] = previousPositionsZ[sourceDenseIndex];
        amounts[destinationDenseIndex] = amounts[sourceDenseIndex];
        energies[destinationDenseIndex] = energies[sourceDenseIndex];
        carbonContents[destinationDenseIndex] = carbonContents[sourceDenseIndex];
        moistureContents[destinationDenseIndex] = moistureContents[sourceDenseIndex];
        unburntContents[destinationDenseIndex] = unburntContents[sourceDenseIndex];
        lifetimes[destinationDenseIndex] = lifetimes[sourceDenseIndex];
        sourceBlockHeights[destinationDenseIndex] = sourceBlockHeights[sourceDenseIndex];
        highestBlockHeightsReached[destinationDenseIndex] = highestBlockHeightsReached[sourceDenseIndex];
        outsideStates[destinationDenseIndex] = outsideStates[sourceDenseIndex];
        semiporousStates[destinationDenseIndex] = semiporousStates[sourceDenseIndex];
        environmentTemperatures[destinationDenseIndex] = environmentTemperatures[sourceDenseIndex];
        collisionStates[destinationDenseIndex] = collisionStates[sourceDenseIndex];
        dissipationTimes[destinationDenseIndex] = dissipationTimes[sourceDenseIndex];
        spreadTimes[destinationDenseIndex] = spreadTimes[sourceDenseIndex];
        anchoredAtSteps[destinationDenseIndex] = anchoredAtSteps[sourceDenseIndex];
        anchorsX[destinationDenseIndex] = anchorsX[sourceDenseIndex];
        anchorsY[destinationDenseIndex] = anchorsY[sourceDenseIndex];
        anchorsZ[destinationDenseIndex] = anchorsZ[sourceDenseIndex];
        pinsX[destinationDenseIndex] = pinsX[sourceDenseIndex];
        pinsY[destinationDenseIndex] = pinsY[sourceDenseIndex];
        pinsZ[destinationDenseIndex] = pinsZ[sourceDenseIndex];
        stepsSincePinned[destinationDenseIndex] = stepsSincePinned[sourceDenseIndex];
        windShelteredSteps[destinationDenseIndex] = windShelteredSteps[sourceDenseIndex];
    }

    /// <summary>
    /// Splits one vector across the three component arrays at a single dense index.
    /// </summary>
    private static void WriteVector(double[] xComponents, double[] yComponents, double[] zComponents, int denseIndex, FastVec3d value)
    {
        xComponents[denseIndex] = value.X;
        yComponents[denseIndex] = value.Y;
        zComponents[denseIndex] = value.Z;
    }
}
