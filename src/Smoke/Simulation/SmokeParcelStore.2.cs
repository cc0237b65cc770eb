/*
 * Holds every live smoke parcel as parallel per-field arrays, packed so dense indexes 0 through
 * Count-1 are the live parcels, and hands out handles made of a slot id and a generation that
 * survive that packing. Insertion pops a slot from a free-slot stack and appends at the end of the
 * dense range; removal moves the last parcel into the hole and rewires both slot maps, so dense
 * indexes change but handles do not. Handle-based methods resolve through TryGetDenseIndex, while
 * the internal dense-index accessors are checked only against Count. When the capacity limit is
 * reached, parcels with the smallest amounts are evicted first.
 */
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Structure-of-arrays storage for server smoke parcels. Live parcels occupy contiguous dense indexes;
/// a slot table gives each inserted parcel a stable handle until that exact handle is removed.
/// </summary>
public sealed class SmokeParcelStore
{
    /// <summary>
    /// Value stored in slotToDense for a slot with no live parcel, and the dense index reported by
    /// TryGetDenseIndex when a handle's slot id is out of range.
    /// </summary>
    private const int DeletedSlot = -1;

    /// <summary>
    /// Per-field columns indexed by dense index; only entries 0 through Count-1 belong to live
    /// parcels, and entries past Count keep whatever the last removal left there.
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
    /// Step at which each parcel was anchored, with long.MinValue meaning not yet anchored; the
    /// three anchor arrays below hold the position recorded at that moment.
    /// </summary>
    private long[] anchoredAtSteps;
    private double[] anchorsX;
    private double[] anchorsY;
    private double[] anchorsZ;
    /// <summary>
    /// Slot id to dense index, or DeletedSlot when the slot is free or retired.
    /// </summary>
    private int[] slotToDense;
    /// <summary>
    /// Inverse of slotToDense for live dense indexes, so Remove can find which slot owns the parcel
    /// it moves.
    /// </summary>
    private int[] denseToSlot;
    /// <summary>
    /// Per-slot counter incremented on each removal; a handle stays valid only while its generation
    /// equals the slot's.
    /// </summary>
    private uint[] generations;
    /// <summary>
    /// Stack of reusable slot ids; entries 0 through freeSlotCount-1 are free and the top is popped
    /// first.
    /// </summary>
    private int[] freeSlots;
    private int freeSlotCount;

    public SmokeParcelStore(int capacity)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));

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
        slotToDense = new int[capacity];
        denseToSlot = new int[capacity];
        generations = new uint[capacity];
        freeSlots = new int[capacity];

        Array.Fill(slotToDense, DeletedSlot);
        // Pushes ids in descending order so the top of the stack is slot 0: with capacity 4 the
        // array is [3, 2, 1, 0] and the first pops yield slot 0, then slot 1.
        for (int index = 0; index < capacity; index++) freeSlots[index] = capacity - index - 1;
        freeSlotCount = capacity;
        CapacityLimit = capacity;
    }

    /// <summary>
    /// Capacity is the length of every backing array; CapacityLimit is the most parcels TryCreate
    /// keeps and never exceeds Capacity; Count is the number of live parcels.
    /// </summary>
    public int Capacity { get; private set; }
    public int CapacityLimit { get; private set; }
    public int Count { get; private set; }

    /// <summary>Expands storage and the free-slot list, preserving all existing handles.</summary>
    public void EnsureCapacity(int capacity)
    {
        // Never shrinks; a request at or below the current size changes nothing, including
        // CapacityLimit.
        if (capacity <= Capacity) return;

        int oldCapacity = Capacity;
        // Array.Resize replaces each array, so references previously obtained from the internal
        // array properties no longer see this store's data.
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
        Array.Resize(ref slotToDense, capacity);
        Array.Resize(ref denseToSlot, capacity);
        Array.Resize(ref generations, capacity);
        Array.Resize(ref freeSlots, capacity);

        // New slots start free with generation 0. They are pushed from highest to lowest, so slot
        // oldCapacity ends on top and is handed out before slots freed earlier, which now sit
        // lower in the stack.
        Array.Fill(slotToDense, DeletedSlot, oldCapacity, capacity - oldCapacity);
        for (int slotId = capacity - 1; slotId >= oldCapacity; slotId--) freeSlots[freeSlotCount++] = slotId;
        Capacity = capacity;
        // Growing also lifts any lower limit set earlier by SetCapacityLimit.
        CapacityLimit = capacity;
    }

    /// <summary>
    /// Allows future storage growth to reach the requested count. When the live population is already
    /// above that limit, removes the live parcels with the smallest amounts until the live count matches.
    /// </summary>
    public int SetCapacityLimit(int capacity)
    {
        if (capacity < 0) throw new ArgumentOutOfRangeException(nameof(capacity));

        // Storage only grows here, to at least one slot even for a limit of 0; a limit below
        // Capacity leaves the arrays at their size and only caps the live count, overwriting the
        // limit EnsureCapacity set. The return value is how many parcels were evicted.
        EnsureCapacity(Math.Max(capacity, 1));
        CapacityLimit = capacity;
        return EvictSmallestDownTo(capacity);
    }

    private int EvictSmallestDownTo(int remainingCount)
    {
        // Example: Count 5 and remainingCount 3 evicts 2; a count already at or below the target
        // evicts none.
        int toEvict = Math.Max(Count - remainingCount, 0);
        if (toEvict == 0) return 0;

        var candidates = new int[Count];
        for (int i = 0; i < Count; i++) candidates[i] = i;
        // amounts[..Count] is a copy used as sort keys, so the live amounts column is not
        // reordered while candidates is sorted by ascending amount. With amounts [5, 1, 3] and a
        // target of 1, candidates becomes [1, 2, 0] and dense 1 and 2 are evicted. Array.Sort is
        // not stable, so the order among equal amounts is unspecified.
        Array.Sort(amounts[..Count], candidates);

        // Handles are taken before any removal because each Remove moves the last parcel into the
        // hole, which would make the sorted dense indexes point at different parcels.
        var removalQueue = new SmokeParcelHandle[toEvict];
        for (int i = 0; i < toEvict; i++) removalQueue[i] = GetHandleAtDenseIndex(candidates[i]);
        foreach (SmokeParcelHandle handle in removalQueue) Remove(handle);
        return toEvict;
    }

    /// <summary>
    /// Expose the backing arrays for direct dense-index access; only the first Count entries are
    /// meaningful, and a reference taken here goes stale once EnsureCapacity resizes storage.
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

    /// <summary>
    /// Inserts a parcel without growing underlying storage past <see cref="CapacityLimit"/>.
    /// When the limit is zero this method returns false. Otherwise, if the store already holds
    /// <see cref="CapacityLimit"/> parcels, it evicts the parcel(s) with the smallest amount until
    /// there is room for the new one.
    /// </summary>
    public bool TryCreate(SmokeParcelState state, out SmokeParcelHandle handle)
    {
        handle = SmokeParcelHandle.Invalid;
        // With the limit at zero nothing is inserted and handle stays Invalid.
        if (CapacityLimit == 0) return false;

        // Makes room by removing the smallest-amount parcel one at a time; the incoming parcel is
        // inserted whatever its own amount. The loop ends because each Remove lowers Count and
        // CapacityLimit is positive here.
        while (Count >= CapacityLimit)
        {
            int victimDense = DenseIndexOfSmallestAmount();
            SmokeParcelHandle victim = GetHandleAtDenseIndex(victimDense);
            Remove(victim);
        }

        // Since CapacityLimit never exceeds Capacity, a free slot is lacking here only when slots
        // have been retired by generation wrap-around in Remove.
        if (freeSlotCount == 0) return false;

        // Pop a slot and append at the end of the dense range, linking both maps before the fields
        // are written.
        int slotId = freeSlots[--freeSlotCount];
        int denseIndex = Count++;
        slotToDense[slotId] = denseIndex;
        denseToSlot[denseIndex] = slotId;
        // WriteDense also stores state.AnchoredAtStep, but the Anchor call then replaces it with
        // long.MinValue and records the current position, so a new parcel starts unanchored and
        // UpdateAnchor anchors it on its first call.
        WriteDense(denseIndex, state);
        Anchor(denseIndex, long.MinValue);
        // The handle carries the slot's current generation and stays valid until Remove increments
        // it.
        handle = new SmokeParcelHandle((uint)slotId, generations[slotId]);
        return true;
    }

    public bool Contains(SmokeParcelHandle handle)
        => TryGetDenseIndex(handle, out _);

    public bool TryGet(SmokeParcelHandle handle, out SmokeParcelState state)
    {
        if (!TryGetDenseIndex(handle, out int denseIndex))
        {
            state = default;
            return false;
        }
        state = ReadDense(denseIndex);
        return true;
    }

    public bool TryGetReplicationSource(
        SmokeParcelHandle handle,
        out SmokeParcelReplicationSource source)
    {
        if (!TryGetDenseIndex(handle, out int denseIndex))
        {
            source = default;
            return false;
        }

        // Copies only the fields listed, in the constructor's positional order; lifetime, previous
        // position, collision state, both timers and the anchor are not included.
        source = new SmokeParcelReplicationSource(
            positionsX[denseIndex], positionsY[denseIndex], positionsZ[denseIndex],
            velocitiesX[denseIndex], velocitiesY[denseIndex], velocitiesZ[denseIndex],
            amounts[denseIndex], energies[denseIndex], carbonContents[denseIndex],
            moistureContents[denseIndex], unburntContents[denseIndex], outsideStates[denseIndex],
            environmentTemperatures[denseIndex], sourceBlockHeights[denseIndex],
            highestBlockHeightsReached[denseIndex], semiporousStates[denseIndex]);
        return true;
    }

    public bool TrySet(SmokeParcelHandle handle, SmokeParcelState state)
    {
        if (!TryGetDenseIndex(handle, out int denseIndex)) return false;
        // Overwrites every field, including the anchored step from state.AnchoredAtStep, but
        // leaves the anchor position as it was; a state built without setting AnchoredAtStep
        // therefore stores 0 rather than the long.MinValue sentinel.
        WriteDense(denseIndex, state);
        return true;
    }

    public bool Remove(SmokeParcelHandle handle)
    {
        if (!TryGetDenseIndex(handle, out int denseIndex)) return false;

        // Swap-remove: the last dense entry is copied into the freed index and its slot repointed,
        // so dense order is not preserved. Example: with Count 3, removing dense 0 moves the
        // parcel at dense 2 to dense 0 and leaves Count 2.
        int slotId = (int)handle.SlotId;
        int lastDense = --Count;
        if (denseIndex != lastDense)
        {
            CopyDense(lastDense, denseIndex);
            int movedSlot = denseToSlot[lastDense];
            denseToSlot[denseIndex] = movedSlot;
            slotToDense[movedSlot] = denseIndex;
        }

        // Incrementing the generation invalidates every outstanding handle for this slot. When the
        // counter wraps from uint.MaxValue to 0 the slot is not pushed back onto the free stack
        // and stays retired, so no slot ever reissues a generation an old handle might still hold.
        slotToDense[slotId] = DeletedSlot;
        generations[slotId]++;
        if (generations[slotId] != 0) freeSlots[freeSlotCount++] = slotId;
        return true;
    }

    private int DenseIndexOfSmallestAmount()
    {
        // Linear scan with a strict comparison, so among equal amounts the lowest dense index
        // wins; it returns 0 when Count is 0 or 1, and TryCreate calls it only when Count is at
        // least the positive limit.
        int winner = 0;
        for (int i = 1; i < Count; i++)
        {
            if (amounts[i] < amounts[winner]) winner = i;
        }
        return winner;
    }

    internal SmokeParcelHandle GetHandleAtDenseIndex(int denseIndex)
    {
        // Rebuilds a handle for whichever parcel currently sits at the index; the result changes
        // after a Remove moves another parcel there.
        CheckDenseIndex(denseIndex);
        int slotId = denseToSlot[denseIndex];
        return new SmokeParcelHandle((uint)slotId, generations[slotId]);
    }

    internal void GetPosition(int denseIndex, out double x, out double y, out double z)
    {
        // The dense-index accessors throw ArgumentOutOfRangeException outside 0 through Count-1;
        // each touches only its own columns, never the anchor.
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

    internal void UpdateAnchor(int denseIndex, long currentStep)
    {
        CheckDenseIndex(denseIndex);
        // Passes the offset from the recorded anchor to SmokeParcelStagnation.HasLeftAnchor; when
        // that reports true, or the parcel has never been anchored, the anchor moves to the
        // current position and currentStep, otherwise the earlier step is kept. SetPosition does
        // not do this, so the anchor follows movement only when this is called.
        bool hasLeftAnchor = SmokeParcelStagnation.HasLeftAnchor(
            positionsX[denseIndex] - anchorsX[denseIndex],
            positionsY[denseIndex] - anchorsY[denseIndex],
            positionsZ[denseIndex] - anchorsZ[denseIndex]);
        if (anchoredAtSteps[denseIndex] == long.MinValue || hasLeftAnchor)
        {
            Anchor(denseIndex, currentStep);
        }
    }

    /// <summary>
    /// Does no index check; callers pass indexes already validated or just appended.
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

    internal bool TryGetPosition(SmokeParcelHandle handle, out double x, out double y, out double z)
    {
        if (!TryGetDenseIndex(handle, out int denseIndex))
        {
            // A handle that does not resolve yields zeros along with false, as TryGetAmount does
            // below.
            x = y = z = 0;
            return false;
        }

        GetPosition(denseIndex, out x, out y, out z);
        return true;
    }

    internal bool TryGetAmount(SmokeParcelHandle handle, out float amount)
    {
        if (!TryGetDenseIndex(handle, out int denseIndex))
        {
            amount = 0;
            return false;
        }

        amount = amounts[denseIndex];
        return true;
    }

    private void CheckDenseIndex(int denseIndex)
    {
        if (denseIndex < 0 || denseIndex >= Count) throw new ArgumentOutOfRangeException(nameof(denseIndex));
    }

    internal bool TryGetDenseIndex(SmokeParcelHandle handle, out int denseIndex)
    {
        // The uint comparison rejects any slot id at or past Capacity, including values that would
        // be negative as an int.
        if (handle.SlotId >= (uint)Capacity)
        {
            denseIndex = DeletedSlot;
            return false;
        }

        int slotId = (int)handle.SlotId;
        denseIndex = slotToDense[slotId];
        // A freed slot holds DeletedSlot and a reused slot holds a newer generation than an old
        // handle; when the generation check fails, denseIndex can still be a live index of another
        // parcel, so it is meaningful only when this returns true.
        return denseIndex >= 0 && generations[slotId] == handle.Generation;
    }

    /// <summary>
    /// Reads every field in its native type and exact float/double representation.
    /// </summary>
    private SmokeParcelState ReadDense(int denseIndex)
    {
        // Assembles the three vectors from their component columns and defers to the overload that
        // reads the remaining fields.
        return ReadDense(denseIndex,
            new FastVec3d(positionsX[denseIndex], positionsY[denseIndex], positionsZ[denseIndex]),
            new FastVec3d(velocitiesX[denseIndex], velocitiesY[denseIndex], velocitiesZ[denseIndex]),
            new FastVec3d(previousPositionsX[denseIndex], previousPositionsY[denseIndex], previousPositionsZ[denseIndex]));
    }

    /// <summary>
    /// Takes the three vectors from the caller while reading every other field, including
    /// AnchoredAtStep, from the columns at denseIndex; neither overload checks the index against
    /// Count.
    /// </summary>
    internal SmokeParcelState ReadDense(
        int denseIndex,
        FastVec3d position,
        FastVec3d velocity,
        FastVec3d previousPosition)
    {
        return new SmokeParcelState(
            position,
            velocity,
            previousPosition,
            amounts[denseIndex],
            energies[denseIndex],
            carbonContents[denseIndex],
            moistureContents[denseIndex],
            unburntContents[denseIndex],
            lifetimes[denseIndex],
            sourceBlockHeights[denseIndex],
            highestBlockHeightsReached[denseIndex],
            outsideStates[denseIndex],
            semiporousStates[denseIndex],
            environmentTemperatures[denseIndex],
            collisionStates[denseIndex],
            dissipationTimes[denseIndex],
            spreadTimes[denseIndex])
        {
            AnchoredAtStep = anchoredAtSteps[denseIndex],
        };
    }

    private void WriteDense(int denseIndex, SmokeParcelState state)
    {
        // Writes every per-parcel column except the anchor position, which only Anchor sets.
        WriteVector(positionsX, positionsY, positionsZ, denseIndex, state.Position);
        WriteVector(velocitiesX, velocitiesY, velocitiesZ, denseIndex, state.Velocity);
        WriteVector(previousPositionsX, previousPositionsY, previousPositionsZ,
            denseIndex, state.PreviousPosition);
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
    }

    private void CopyDense(int sourceDenseIndex, int destinationDenseIndex)
    {
        // Must copy every column, anchor position and step included, so the moved parcel keeps its
        // anchor; a column left out here would give the moved parcel the removed parcel's value.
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
        highestBlockHeightsReached[destinationDenseIndex] =
            highestBlockHeightsReached[sourceDenseIndex];
        outsideStates[destinationDenseIndex] = outsideStates[sourceDenseIndex];
        semiporousStates[destinationDenseIndex] = semiporousStates[sourceDenseIndex];
        environmentTemperatures[destinationDenseIndex] =
            environmentTemperatures[sourceDenseIndex];
        collisionStates[destinationDenseIndex] = collisionStates[sourceDenseIndex];
        dissipationTimes[destinationDenseIndex] = dissipationTimes[sourceDenseIndex];
        spreadTimes[destinationDenseIndex] = spreadTimes[sourceDenseIndex];
        anchoredAtSteps[destinationDenseIndex] = anchoredAtSteps[sourceDenseIndex];
        anchorsX[destinationDenseIndex] = anchorsX[sourceDenseIndex];
        anchorsY[destinationDenseIndex] = anchorsY[sourceDenseIndex];
        anchorsZ[destinationDenseIndex] = anchorsZ[sourceDenseIndex];
    }

    private static void WriteVector(
        double[] xComponents,
        double[] yComponents,
        double[] zComponents,
        int denseIndex,
        FastVec3d value)
    {
        // Splits a vector into the three component columns at the same dense index.
        xComponents[denseIndex] = value.X;
        yComponents[denseIndex] = value.Y;
        zComponents[denseIndex] = value.Z;
    }
}
