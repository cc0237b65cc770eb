/*
 * Carries parcel state from the server-side source through packed records into a client-side
 * store. SmokeParcelReplicationSource is the input the codec writes from, and SmokeParcelReplica
 * is the decoded result, tagged with its handle. The store collects the parts of the newest
 * revision, then decodes a complete revision a few records at a time into a staging map. It swaps
 * that map in as the visible set only when the last record is done. SmokeParcelReplicaSelection
 * culls a list of replicas to a camera distance and can sort them nearest first.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace RealSmoke.Smoke.Simulation;

public readonly struct SmokeParcelReplicationSource : IEquatable<SmokeParcelReplicationSource>
{
    public SmokeParcelReplicationSource(
        double positionX, double positionY, double positionZ,
        double velocityX, double velocityY, double velocityZ,
        float amount, float energy,
        float carbonContent, float moistureContent, float unburntContent, bool isOutside,
        float environmentTemperature = 0f,
        float sourceBlockHeight = 0f, int highestBlockHeightReached = 0,
        bool isSemiporous = false)
    {
        PositionX = positionX;
        PositionY = positionY;
        PositionZ = positionZ;
        VelocityX = velocityX;
        VelocityY = velocityY;
        VelocityZ = velocityZ;
        Amount = amount;
        Energy = energy;
        CarbonContent = carbonContent;
        MoistureContent = moistureContent;
        UnburntContent = unburntContent;
        IsOutside = isOutside;
        EnvironmentTemperature = environmentTemperature;
        SourceBlockHeight = sourceBlockHeight;
        HighestBlockHeightReached = highestBlockHeightReached;
        IsSemiporous = isSemiporous;
    }

    public double PositionX { get; }
    public double PositionY { get; }
    public double PositionZ { get; }
    public double VelocityX { get; }
    public double VelocityY { get; }
    public double VelocityZ { get; }
    public float Amount { get; }
    public float Energy { get; }
    public float CarbonContent { get; }
    public float MoistureContent { get; }
    public float UnburntContent { get; }
    public bool IsOutside { get; }
    public float EnvironmentTemperature { get; }
    public float SourceBlockHeight { get; }
    public int HighestBlockHeightReached { get; }
    public bool IsSemiporous { get; }

    /// <summary>
    /// Compares every field with Equals, so two NaN values count as equal here, unlike with ==.
    /// </summary>
    public bool Equals(SmokeParcelReplicationSource other) =>
        PositionX.Equals(other.PositionX) && PositionY.Equals(other.PositionY) && PositionZ.Equals(other.PositionZ) &&
        VelocityX.Equals(other.VelocityX) && VelocityY.Equals(other.VelocityY) && VelocityZ.Equals(other.VelocityZ) &&
        Amount.Equals(other.Amount) && Energy.Equals(other.Energy) &&
        CarbonContent.Equals(other.CarbonContent) && MoistureContent.Equals(other.MoistureContent) &&
        UnburntContent.Equals(other.UnburntContent) && IsOutside.Equals(other.IsOutside) &&
        EnvironmentTemperature.Equals(other.EnvironmentTemperature) &&
        SourceBlockHeight.Equals(other.SourceBlockHeight) &&
        HighestBlockHeightReached.Equals(other.HighestBlockHeightReached) &&
        IsSemiporous.Equals(other.IsSemiporous);

    public override bool Equals(object? obj) => obj is SmokeParcelReplicationSource other && Equals(other);

    /// <summary>
    /// Hashes only a subset of the fields. Equal values still produce equal hashes, which keeps
    /// this consistent with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(PositionX, PositionY, PositionZ, Amount, Energy);
    }
}

public readonly struct SmokeParcelReplica
{
    public SmokeParcelReplica(
        double positionX, double positionY, double positionZ,
        double velocityX, double velocityY, double velocityZ,
        float amount, float energy,
        float carbonContent, float moistureContent, float unburntContent, bool isOutside,
        float environmentTemperature = 0f, float sourceBlockHeight = 0f,
        int highestBlockHeightReached = 0, bool isSemiporous = false,
        SmokeParcelHandle handle = default)
    {
        PositionX = positionX;
        PositionY = positionY;
        PositionZ = positionZ;
        VelocityX = velocityX;
        VelocityY = velocityY;
        VelocityZ = velocityZ;
        Amount = amount;
        Energy = energy;
        CarbonContent = carbonContent;
        MoistureContent = moistureContent;
        UnburntContent = unburntContent;
        IsOutside = isOutside;
        EnvironmentTemperature = environmentTemperature;
        SourceBlockHeight = sourceBlockHeight;
        HighestBlockHeightReached = highestBlockHeightReached;
        IsSemiporous = isSemiporous;
        Handle = handle;
    }

    public double PositionX { get; }
    public double PositionY { get; }
    public double PositionZ { get; }
    public double VelocityX { get; }
    public double VelocityY { get; }
    public double VelocityZ { get; }
    public float Amount { get; }
    public float Energy { get; }
    public float CarbonContent { get; }
    public float MoistureContent { get; }
    public float UnburntContent { get; }
    public bool IsOutside { get; }
    public float EnvironmentTemperature { get; }
    public float SourceBlockHeight { get; }
    public int HighestBlockHeightReached { get; }
    public bool IsSemiporous { get; }
    public SmokeParcelHandle Handle { get; }
}

public static class SmokeParcelReplicaSelection
{
    /// <summary>
    /// Camera position stored by CullAndSort just before sorting. Compare reads these fields
    /// because a Comparison delegate takes only the two items.
    /// </summary>
    private static double cameraX;
    private static double cameraY;
    private static double cameraZ;

    /// <summary>
    /// Removes replicas beyond the distance and returns how many were removed. For example, 10
    /// replicas with 3 out of range returns 3, leaving 7.
    /// </summary>
    public static int CullAndSort(
        List<SmokeParcelReplica> replicas, double x, double y, double z,
        double effectiveDistance, bool sortByDistance = true)
    {
        if (replicas == null) throw new ArgumentNullException(nameof(replicas));
        int beforeCount = replicas.Count;
        replicas.RemoveAll(replica => !IsWithin(replica, x, y, z, effectiveDistance));
        if (sortByDistance)
        {
            cameraX = x;
            cameraY = y;
            cameraZ = z;
            replicas.Sort(Compare);
        }
        return beforeCount - replicas.Count;
    }

    /// <summary>
    /// Round-robin step that wraps to 0. For example, attempted 4 of 5 gives 0 and attempted 1 of 5
    /// gives 2. A count of 0 or less always gives 0.
    /// </summary>
    public static int NextStartIndex(int attemptedIndex, int replicaCount)
        => replicaCount <= 0 ? 0 : (attemptedIndex + 1) % replicaCount;

    public static bool IsWithin(
        SmokeParcelReplica replica, double x, double y, double z, double effectiveDistance)
    {
        // A negative distance is treated as 0, and the boundary itself counts as within.
        double distance = Math.Max(0, effectiveDistance);
        return DistanceSquared(replica, x, y, z) <= distance * distance;
    }

    /// <summary>
    /// Ties on distance are broken by X, then Y, then Z, so equally distant replicas sort in a
    /// stable, repeatable order.
    /// </summary>
    private static int Compare(SmokeParcelReplica first, SmokeParcelReplica second)
    {
        int distance = DistanceSquared(first, cameraX, cameraY, cameraZ)
            .CompareTo(DistanceSquared(second, cameraX, cameraY, cameraZ));
        if (distance != 0) return distance;
        int x = first.PositionX.CompareTo(second.PositionX);
        if (x != 0) return x;
        int y = first.PositionY.CompareTo(second.PositionY);
        return y != 0 ? y : first.PositionZ.CompareTo(second.PositionZ);
    }

    private static double DistanceSquared(
        SmokeParcelReplica replica, double x, double y, double z)
    {
        double deltaX = replica.PositionX - x;
        double deltaY = replica.PositionY - y;
        double deltaZ = replica.PositionZ - z;
        return deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ;
    }
}

public sealed class SmokeParcelReplicaStore
{
    /// <summary>
    /// The committed set, keyed by handle. TryGet, Copy and Count read only this map.
    /// </summary>
    private Dictionary<SmokeParcelHandle, SmokeParcelReplica> replicas =
        new Dictionary<SmokeParcelHandle, SmokeParcelReplica>();
    /// <summary>
    /// Receives records while a revision is decoding. On commit it is swapped with replicas, and
    /// the old committed map is cleared and reused as the next staging map.
    /// </summary>
    private Dictionary<SmokeParcelHandle, SmokeParcelReplica> staging =
        new Dictionary<SmokeParcelHandle, SmokeParcelReplica>();
    /// <summary>
    /// Parts of the newest revision still arriving, keyed by part index. A duplicate index
    /// overwrites the earlier part.
    /// </summary>
    private readonly Dictionary<int, SmokeParcelReplicationBatch> arrivingParts =
        new Dictionary<int, SmokeParcelReplicationBatch>();
    /// <summary>
    /// Parts of the complete revision currently being decoded, moved here from arrivingParts.
    /// </summary>
    private readonly Dictionary<int, SmokeParcelReplicationBatch> decodingParts =
        new Dictionary<int, SmokeParcelReplicationBatch>();
    private uint arrivingRevision;
    private int arrivingPartCount;
    private uint decodingRevision;
    private int decodingPartCount;
    private int decodingPartIndex;
    /// <summary>
    /// Byte position inside the current decoding part. It is always a multiple of RecordLength.
    /// </summary>
    private int decodingByteOffset;
    private float decodingDistance;
    private bool isDecoding;

    public uint Revision { get; private set; }
    public float EffectiveDistance { get; private set; }
    public int Count => replicas.Count;
    // Doom must only observe a revision after every record has been decoded.
    // Keep that stream decoding before volatile gameplay state arrives; fresher
    // progressive parts wait in arrivingParts for the next loop iteration.
    public bool HasCompleteRevision => isDecoding;
    /// <summary>
    /// Shows the revision being decoded when there is one, and otherwise the revision whose parts
    /// are still arriving.
    /// </summary>
    public uint PendingRevision => isDecoding ? decodingRevision : arrivingRevision;

    /// <summary>
    /// Queues the batch, then decodes without a record limit. Returns true only if this call
    /// commits a revision, and false while parts are still missing.
    /// </summary>
    public bool TryApply(SmokeParcelReplicationBatch batch)
    {
        Queue(batch);
        return AdvancePending(int.MaxValue);
    }

    public void Queue(SmokeParcelReplicationBatch batch)
    {
        // Drops malformed batches and any batch that is not newer than the committed revision.
        if (!IsWellFormed(batch) || batch.Revision <= Revision) return;
        // Also drops batches that are not newer than the revision already decoding.
        if (isDecoding && batch.Revision <= decodingRevision) return;
        if (arrivingParts.Count > 0 && batch.Revision != arrivingRevision)
        {
            // A progressive send may already have expired the old revision
            // before a faster worker flushes a newer one. Restart rather than
            // stranding the newer revision behind its own absent remainder.
            if (batch.Revision < arrivingRevision) return;
            arrivingParts.Clear();
        }
        // The first part of a revision fixes its revision number and part count. A later part that
        // claims a different count is dropped.
        if (arrivingParts.Count == 0)
        {
            arrivingRevision = batch.Revision;
            arrivingPartCount = batch.PartCount;
        }
        else if (batch.PartCount != arrivingPartCount) return;

        // Storing the part may complete the revision. If nothing is decoding, decoding of it
        // starts immediately.
        arrivingParts[batch.PartIndex] = batch;
        StartDecodingIfIdle();
    }

    /// <summary>
    /// Decodes up to maximumRecords records, or all that are left once a newer revision is
    /// complete; returns true only when it commits a revision.
    /// </summary>
    public bool AdvancePending(int maximumRecords,
        Action<SmokeParcelReplica>? onRecord = null)
    {
        // Does nothing when no revision is decoding or when the budget is zero or negative.
        if (!isDecoding || maximumRecords <= 0) return false;
        int decoded = 0;
        // Keeps going past the budget while a newer revision has fully arrived, so the current one
        // finishes in this call.
        while (decodingPartIndex < decodingPartCount && (decoded < maximumRecords || IsNewerRevisionComplete))
        {
            byte[]? packed = decodingParts[decodingPartIndex].PackedRecords;
            // A null payload or a finished part moves on to the next part without using up any
            // budget.
            if (packed == null || decodingByteOffset == packed.Length)
            {
                decodingPartIndex++;
                decodingByteOffset = 0;
                continue;
            }

            // Every payload passed IsWellFormed, so whole records fit and this slice never runs
            // past the end of the array.
            SmokeParcelReplica replica = SmokeParcelRecordCodec.Read(
                new ReadOnlySpan<byte>(
                    packed, decodingByteOffset, SmokeParcelRecordCodec.RecordLength));
            // A handle that appears twice keeps the last record decoded for it.
            staging[replica.Handle] = replica;
            onRecord?.Invoke(replica);
            decodingByteOffset += SmokeParcelRecordCodec.RecordLength;
            decoded++;
        }
        // If the budget ran out exactly at the end of a part, step past that part now. For
        // example, a single part holding 2 records decoded with a budget of 2 then commits in this
        // call instead of the next.
        if (decodingPartIndex < decodingPartCount)
        {
            byte[]? packed = decodingParts[decodingPartIndex].PackedRecords;
            if (decodingByteOffset == (packed?.Length ?? 0))
            {
                decodingPartIndex++;
                decodingByteOffset = 0;
            }
        }
        // A complete newer revision has the rest of this one decoded at once above, so decoding
        // never falls behind indefinitely.
        if (decodingPartIndex != decodingPartCount)
            return false;

        // The swap makes the fully decoded staging map the committed one, and the cleared old map
        // becomes the next staging map without a new allocation.
        replicas.EnsureCapacity(staging.Count);
        replicas.Clear();
        (replicas, staging) = (staging, replicas);
        // Revision and effective distance are committed together with the records.
        Revision = decodingRevision;
        EffectiveDistance = decodingDistance;
        decodingParts.Clear();
        isDecoding = false;
        // If a newer revision finished arriving during this decode, it starts decoding right away.
        StartDecodingIfIdle();
        return true;
    }

    /// <summary>
    /// Part indices are distinct and lie between 0 and PartCount-1, so a matching count means every
    /// part is present.
    /// </summary>
    private bool IsNewerRevisionComplete =>
        arrivingParts.Count > 0 && arrivingParts.Count == arrivingPartCount;

    private void StartDecodingIfIdle()
    {
        if (isDecoding || !IsNewerRevisionComplete) return;
        // Moves the parts into decodingParts and resets the cursor to the first byte of part 0.
        foreach ((int index, SmokeParcelReplicationBatch batch) in arrivingParts)
            decodingParts[index] = batch;
        arrivingParts.Clear();
        decodingRevision = arrivingRevision;
        decodingPartCount = arrivingPartCount;
        decodingPartIndex = 0;
        decodingByteOffset = 0;
        // Only part 0's effective distance is used for the whole revision.
        decodingDistance = decodingParts[0].EffectiveDistance;
        // Staging is cleared so records from an earlier, unfinished decode cannot leak into this
        // one.
        staging.Clear();
        isDecoding = true;
    }

    /// <summary>
    /// Looks only in the committed set. Records still in staging are not visible here.
    /// </summary>
    public bool TryGet(SmokeParcelHandle handle, out SmokeParcelReplica replica) =>
        replicas.TryGetValue(handle, out replica);

    /// <summary>
    /// Replaces the contents of output with the committed replicas, in dictionary enumeration
    /// order.
    /// </summary>
    public void Copy(List<SmokeParcelReplica> output)
    {
        if (output == null) throw new ArgumentNullException(nameof(output));
        output.Clear();
        output.AddRange(replicas.Values);
    }

    /// <summary>
    /// Requires a part count of 1 or more, a part index inside that count, and a payload of whole
    /// records (null is allowed).
    /// </summary>
    private static bool IsWellFormed(SmokeParcelReplicationBatch? batch) =>
        batch != null &&
        batch.PartCount > 0 &&
        batch.PartIndex >= 0 &&
        batch.PartIndex < batch.PartCount &&
        SmokeParcelRecordCodec.IsWholeRecords(batch.PackedRecords);
}
