namespace RealSmoke.Smoke.Simulation
{
    // Slow work is spread over five consecutive physics steps; each parcel or
    // block cell is due on one step in five.
    public static class SmokeSlowWorkSchedule
    {
        public const int CohortCount = 5;

        public static bool IsDue(SmokeParcelHandle parcel, long physicsStepIndex)
        {
            return IsDue(parcel.SlotId, physicsStepIndex);
        }

        public static bool IsDue(int blockX, int blockY, int blockZ, long physicsStepIndex)
        {
            return IsDue(BlockHash.Of(blockX, blockY, blockZ), physicsStepIndex);
        }

        public static bool IsDue(uint slotId, long physicsStepIndex)
        {
            // The ulong cast makes a negative step index wrap instead of producing a negative
            // remainder.
            return slotId % CohortCount == (ulong)physicsStepIndex % CohortCount;
        }
    }
}
