/*
 * Holds the most recent debug batch. Each Apply call replaces the stored records, and keeps them
 * only when the batch says it is enabled.
 */
using System.Collections.Generic;

namespace RealSmoke.Smoke.Simulation;

public sealed class SmokeParcelDebugState
{
    private readonly List<SmokeParcelDebugRecord> records = new List<SmokeParcelDebugRecord>();

    public bool Enabled { get; private set; }
    public IReadOnlyList<SmokeParcelDebugRecord> Records => records;

    public void Apply(SmokeParcelDebugBatch? batch)
    {
        // A null batch counts as disabled and leaves the store empty.
        Enabled = batch?.Enabled == true;
        records.Clear();
        // The null-forgiving operator holds because Enabled is true only for a non-null batch. A
        // null record list leaves the store empty.
        if (Enabled && batch!.Records != null)
        {
            records.AddRange(batch.Records);
        }
    }
}
