namespace RealSmoke.Smoke.Simulation
{
    // The step's five 20 ms slices split each cohort by the next base-five digit
    // of the slot id, so the slices together touch every parcel of a cohort once.
    public static class SmokeStepSlices
    {
        public const int SliceCount = 5;
        public const int SliceMilliseconds = 20;

        public static bool IsDue(uint slotId, int slice)
        {
            // Dividing by the cohort count first skips the digit used for the cohort, so slice and
            // cohort are independent.
            return (int)(slotId / SmokeSlowWorkSchedule.CohortCount % SliceCount) == slice;
        }
    }
}
