using System.Collections.Generic;

namespace RealSmoke.Smoke.Simulation
{
    // Server-side revision tracking and interest filtering for parcel
    // replication, kept separate from packet writing so the session logic
    // is testable without an engine.
    public sealed class SmokeParcelServerSession
    {
        // A cap on how many parcels one client may hold interest in at once.
        // It defaults to unbounded.
        public int InterestCount { get; set; } = int.MaxValue;

        // The number of revisions minted for this client.
        public uint Revision { get; private set; }

        // The parcels this client currently believes exist, as sent with the
        // latest revision.
        private readonly HashSet<SmokeParcelHandle> sentParcels = new HashSet<SmokeParcelHandle>();
        /// <summary>
        /// Distinguishes "nothing sent yet" from "an empty set was sent", so the first empty
        /// revision is still minted.
        /// </summary>
        private bool hasSentRevision;
        private int sentEffectiveDistance;

        // Interest is compared in squared distance, so there is no square
        // root in per-parcel work.
        public bool IsInterested(
            SmokeParcelHandle parcel,
            in SmokeParcelReplicationSource state,
            double centerX, double centerY, double centerZ,
            double effectiveDistance)
        {
            double dx = state.PositionX - centerX;
            double dy = state.PositionY - centerY;
            double dz = state.PositionZ - centerZ;
            // Squared distance is not clamped. Overflow to infinity only makes a far parcel
            // uninteresting.
            double distanceSquared = dx * dx + dy * dy + dz * dz;

            // Whether the client already holds the parcel is passed along, so
            // the interest test can treat held parcels differently from new ones.
            return SmokeParcelInterest.Contains(
                distanceSquared, effectiveDistance, sentParcels.Contains(parcel));
        }

        // Compacts the parallel handle and source lists in place to the
        // parcels this client is interested in, keeping their order.
        public void RetainInterest(
            double centerX, double centerY, double centerZ,
            double effectiveDistance,
            List<SmokeParcelHandle> parcels, List<SmokeParcelReplicationSource> states)
        {
            int retained = 0;
            for (int index = 0; index < parcels.Count; index++)
            {
                SmokeParcelReplicationSource state = states[index];
                if (IsInterested(parcels[index], state, centerX, centerY, centerZ, effectiveDistance))
                {
                    // Retained never exceeds index, so writing at retained only overwrites entries
                    // already examined. The two lists stay aligned by position.
                    parcels[retained] = parcels[index];
                    states[retained] = state;
                    retained++;
                }
            }

            parcels.RemoveRange(retained, parcels.Count - retained);
            states.RemoveRange(retained, states.Count - retained);
        }

        // Mint the next transaction for the complete applicable interest set.
        // Return false only when an empty set at the same distance was
        // already sent.
        public bool BeginRevision(List<SmokeParcelHandle> parcels, int effectiveDistance)
        {
            // Only the empty-to-empty case is suppressed. A non-empty set is re-sent as a new
            // revision even if unchanged, and a distance change re-sends even an empty set.
            if (hasSentRevision
                && sentParcels.Count == 0
                && sentEffectiveDistance == effectiveDistance
                && parcels.Count == 0)
            {
                return false;
            }

            // The held set is replaced wholesale; it is not merged. The interest hysteresis then
            // applies to exactly what this revision carried.
            sentParcels.Clear();
            for (int index = 0; index < parcels.Count; index++)
                sentParcels.Add(parcels[index]);

            // Wraps to zero after uint.MaxValue revisions under the default unchecked arithmetic.
            Revision++;
            hasSentRevision = true;
            sentEffectiveDistance = effectiveDistance;
            return true;
        }
    }
}
